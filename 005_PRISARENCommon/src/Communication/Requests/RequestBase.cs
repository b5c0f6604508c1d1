using System;
using Newtonsoft.Json;

namespace PRISAREN.Common.Communication.Requests
{
    /// <summary>
    /// کلاس پایه درخواست ها
    /// </summary>
    public abstract class RequestBase
    {
        /// <summary>
        /// کد درخواست
        /// </summary>
        public Guid RequestId { get; set; }
        /// <summary>
        /// کد ارتباط
        /// </summary>
        public Guid ConnectionId { get; set; }
        /// <summary>
        /// The service method that runs the request on a server; Serialize sets it.
        /// </summary>
        public string MethodName { get; set; }
    }
}
