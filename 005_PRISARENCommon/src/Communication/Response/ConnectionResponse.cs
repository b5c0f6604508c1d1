/*
 * Response type that adds a ConnectionId Guid to ResponseBase.
 */
using System;

namespace PRISAREN.Common.Communication.Response
{
    public class ConnectionResponse: ResponseBase
    {
        public Guid ConnectionId
        {
            get;
            set;
        }
    }
}
