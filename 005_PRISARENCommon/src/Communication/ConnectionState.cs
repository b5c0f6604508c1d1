/*
 * Lists four connection states: Defined, Open, Closed and Pool.
 */
namespace PRISAREN.Common.Communication
{
    public enum ConnectionState
    {
        Defined,

        Open,

        Closed,

        Pool
    }
}
