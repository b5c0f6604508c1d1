/*
 * Lists the outcomes a response can report; Ok is an alias of Success.
 */
namespace PRISAREN.Common.Communication.Response
{
    public enum ResponseStatus
    {
        Success,
        Error,
        NotValid,
        Ok = Success
    }
}
