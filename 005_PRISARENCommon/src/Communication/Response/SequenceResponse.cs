/*
 * Response type that adds a long SequenceNumber to ResponseBase.
 */
namespace PRISAREN.Common.Communication.Response
{
    public class SequenceResponse: ResponseBase
    {
        public long SequenceNumber
        {
            get;
            set;
        }
    }
}
