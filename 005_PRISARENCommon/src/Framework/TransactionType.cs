/*
 * Lists data-changing operations; Insert is an alias of Create.
 */
namespace PRISAREN.Common.Framework
{
    public enum TransactionType
    {
        Create,
        Insert = Create,
        Update,
        Delete
    }
}
