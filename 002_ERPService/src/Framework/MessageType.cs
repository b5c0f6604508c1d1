namespace ERP.Service.Framework
{
    public enum MessageType
    {
        // Messages are shown as Info and alerts read Information: one value.
        Info,
        Information = Info,
        Warning,
        Error
    }
}
