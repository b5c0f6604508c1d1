/*
 * Asks to begin a transaction; it carries only the base request fields.
 */
namespace PRISAREN.Common.Communication.Requests
{
    public class BeginTranRequest : RequestBase
    {
    }
}
