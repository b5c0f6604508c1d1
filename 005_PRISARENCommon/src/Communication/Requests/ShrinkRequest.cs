/*
 * Requests a shrink of a collection, with a Full flag.
 */
namespace PRISAREN.Common.Communication.Requests
{
    public class ShrinkRequest : CollectionRequestBase
    {
        public bool Full { get; set; }
    }
}
