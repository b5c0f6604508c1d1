/*
 * Reports a transaction outcome, flagging whether it was committed or rolled back.
 */
using PRISAREN.Common.Cahcing;

namespace PRISAREN.Common.Communication.Response
{
    public class TransactionResponse : ResponseBase
    {
        public bool Commit { get; set; }
        public bool Rollback { get; set; }
    }
}
