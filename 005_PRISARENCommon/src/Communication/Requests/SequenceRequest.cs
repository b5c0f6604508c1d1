/*
 * Names a sequence within the request's collection.
 */
namespace PRISAREN.Common.Communication.Requests
{
    public class SequenceRequest : CollectionRequestBase
    {
        public string SequenceName { get; set; }
    }
}
