/*
 * Lists lock scopes: none, a whole collection, or a single row.
 */
namespace PRISAREN.Common.Locking
{
    public enum LockType
    {
        none,
        CollectionLock,
        RowLock
    }
}
