/*
 * Kinds of pending change a cache entry records before commit.
 */
namespace PRISAREN.Client.Framework.Enum
{
    public enum ChangeState
    {
        none, Added, Changed, Deleted
    }
}
