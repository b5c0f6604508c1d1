/*
 * Plain settable record of an id, a header size, a maximum size and a current size, with no logic.
 */
namespace PRISAREN.Common.Configuration
{
    public class StorageDefinition
    {
        public int Id { get; set; }

        public int HeaderSize { get; set; }

        public long MaxSize { get; set; }

        public long Size { get; set; }
    }
}
