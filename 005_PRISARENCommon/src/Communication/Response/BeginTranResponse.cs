/*
 * Response type that adds a TransactionId Guid to ResponseBase.
 */
using System;

namespace PRISAREN.Common.Communication.Response
{
    public class BeginTranResponse: ResponseBase
    {
        public Guid TransactionId
        {
            get;
            set;
        }
    }
}
