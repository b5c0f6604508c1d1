// Stand-in for the NetFwTypeLib interop types of the Windows firewall COM API (HNetCfg.FwMgr,
// HNetCfg.FWOpenPort; no package): declarations only, with the IIDs and the member order of
// netfw.h up to the members DatabaseConfigurationService.OpenPort uses. The COM objects exist on
// Windows only; elsewhere creating them fails and OpenPort returns.
using System.Collections;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    public enum NET_FW_SCOPE_
    {
        NET_FW_SCOPE_ALL = 0,
        NET_FW_SCOPE_LOCAL_SUBNET = 1,
        NET_FW_SCOPE_CUSTOM = 2
    }

    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256
    }

    [ComImport, Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"), TypeLibType(4160)]
    public interface INetFwMgr
    {
        /// <summary>
        /// Only LocalPolicy is declared, while the Windows interface goes on with
        /// CurrentProfileType, RestoreDefaults, IsPortAllowed and IsIcmpTypeAllowed, which cannot
        /// be called through this stub.
        /// </summary>
        [DispId(1)]
        INetFwPolicy LocalPolicy { get; }
    }

    [ComImport, Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC"), TypeLibType(4160)]
    public interface INetFwPolicy
    {
        [DispId(1)]
        INetFwProfile CurrentProfile { get; }
    }

    [ComImport, Guid("174A0DDA-E9F9-449D-993B-21AB667CA456"), TypeLibType(4160)]
    public interface INetFwProfile
    {
        [DispId(1)]
        int Type { get; }
        [DispId(2)]
        bool FirewallEnabled { get; set; }
        [DispId(3)]
        bool ExceptionsNotAllowed { get; set; }
        [DispId(4)]
        bool NotificationsDisabled { get; set; }
        [DispId(5)]
        bool UnicastResponsesToMulticastBroadcastDisabled { get; set; }
        /// <summary>
        /// Typed as object here, where the Windows interop gives INetFwRemoteAdminSettings and, on
        /// the next property, INetFwIcmpSettings.
        /// </summary>
        [DispId(6)]
        object RemoteAdminSettings { [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(7)]
        object IcmpSettings { [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(8)]
        INetFwOpenPorts GloballyOpenPorts { get; }
    }

    [ComImport, Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2"), TypeLibType(4160)]
    public interface INetFwOpenPorts : IEnumerable
    {
        [DispId(1)]
        int Count { get; }
        [DispId(2)]
        void Add(INetFwOpenPort port);
        [DispId(3)]
        void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
        [DispId(4)]
        INetFwOpenPort Item(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
        // _NewEnum: the runtime marshals IEnumVARIANT as IEnumerator.
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7"), TypeLibType(4160)]
    public interface INetFwOpenPort
    {
        [DispId(1)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(2)]
        int IpVersion { get; set; }
        [DispId(3)]
        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
        [DispId(4)]
        int Port { get; set; }
        [DispId(5)]
        NET_FW_SCOPE_ Scope { get; set; }
        [DispId(6)]
        string RemoteAddresses { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(7)]
        bool Enabled { get; set; }
    }
}
