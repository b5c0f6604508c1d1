namespace PRISAREN.Common.Framework
{
    /// <summary>
    /// Keyed collection of K values, as IdentityCollection implements it.
    /// </summary>
    public interface IIdentityCollection<K>
    {
        int Count { get; }

        void UpdateCapacity(int capacity);
    }
}
