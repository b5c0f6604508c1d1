namespace PRISAREN.Common.Communication.Response
{
    /// <summary>
    /// Answers a configuration request; only the common fields.
    /// </summary>
    public class ConfigurationResponse : ResponseBase
    {
    }
}
