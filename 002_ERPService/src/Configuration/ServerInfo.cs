/*
 * A discovered network host. DisplayName shows its host name, or falls back to the IP when the
 * name is null or empty.
 */
using System.ComponentModel;

namespace ERP.Service.Configuration
{
    public class ServerInfo
    {
        public string Ip { get; set; }
        public string HostName { get; set; }
        public string SchemaClassName { get; set; }
        public string DisplayName
        {
            get {
                if (!string.IsNullOrEmpty(HostName))
                    return HostName;
                else
                    return Ip;
            }
        }
    }
}
