/*
 * Locates a stored item by cluster and position and carries its Id; Match compares Ids only,
 * ignoring location.
 */
namespace PRISAREN.Common.Cahcing
{
    public class DataPointer
    {
        public static int Size = 4;
        public short ClusterIdentity { get; set; }
        public int Pointer { get; set; }
        public int Id { get; set; }

        public bool Match(DataPointer dataPointer)
        {
            return dataPointer.Id == Id;
        }
    }
}
