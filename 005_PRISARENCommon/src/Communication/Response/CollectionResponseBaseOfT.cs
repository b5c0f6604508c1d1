using PRISAREN.Common.Communication.Requests;
using Newtonsoft.Json;

namespace PRISAREN.Common.Communication.Response
{
    /// <summary>
    /// CollectionResponseBase whose Request is typed as the request it answers.
    /// </summary>
    public abstract class CollectionResponseBase<TRequest> : CollectionResponseBase where TRequest : CollectionRequestBase
    {
        [JsonIgnore]
        public new TRequest Request
        {
            get { return (TRequest)base.Request; }
            set { base.Request = value; }
        }
    }
}
