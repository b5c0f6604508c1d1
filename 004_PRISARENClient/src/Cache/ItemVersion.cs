/*
 * Holds a cached item with its last JSON text and read version.
 */
namespace PRISAREN.Client.Cache
{
    public class ItemVersion<T>
    {
        public T Item { get; set; }
        public string Data { get; set; }
        public long MaxDbTime { get; set; }
    }
}
