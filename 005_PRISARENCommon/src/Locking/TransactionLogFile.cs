/*
 * Log file tied to one transaction id, which is fixed at construction. JsonIgnore keeps the id
 * field and CurrentIndex out of JSON serialization.
 */
using System;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Storage;
using Newtonsoft.Json;

namespace PRISAREN.Common.Locking
{
    public class TransactionLogFile : LogFile
    {
        [JsonIgnore]
        private readonly Guid _transactionId;

        public TransactionLogFile(Guid transactionId)
        {
            _transactionId = transactionId;
        }

        public Guid TransactionId
        {
            get
            {
                return _transactionId;
            }
        }

        [JsonIgnore]
        public int CurrentIndex { get; set; }
    }
}
