/*
 * Identifies a transaction by TransactionId for an operation on it.
 */
using System;

namespace PRISAREN.Common.Communication.Requests
{
    public class TransactionRequest : RequestBase
    {
        public Guid TransactionId { get; set; }
    }
}
