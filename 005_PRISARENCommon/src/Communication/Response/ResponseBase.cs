/*
 * Fields every response carries: the request's Id, an outcome status and an error message.
 */
using Newtonsoft.Json;
using System;

namespace PRISAREN.Common.Communication.Response
{
    public abstract class ResponseBase
    {
        public Guid RequestId { get; set; }
        public ResponseStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }
}
