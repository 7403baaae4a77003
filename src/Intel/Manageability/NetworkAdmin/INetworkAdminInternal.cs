/*
 * Declares the device calls for network administration: general and DDNS settings, wired and
 * wireless settings, IPv6 state and settings per interface, the IPv4 address mode and the
 * manageability network state.
 */
namespace Intel.Manageability.NetworkAdmin
{
    /// <summary>
    /// The device calls of the network admin feature. A null argument of SetGeneralSetting leaves
    /// that group of settings as it is.
    /// </summary>
    internal interface INetworkAdminInternal
    {
        void SetGeneralSetting(NetworkSettings? networkSetting, DDNSSettings? ddnsSettings);

        /// <summary>
        /// Both setting groups come back together from one call through out parameters.
        /// </summary>
        void GetGeneralSetting(out NetworkSettings networkSetting, out DDNSSettings ddnsSettings);

        NetworkInterfaceSettings GetWiredSettings();

        NetworkInterfaceSettings GetWirelessSettings();

        void SetWiredIPv6State(bool enable);

        void SetWirelessIPv6State(bool enable);

        bool GetWiredIPv6state();

        bool GetWirelessIPv6state();

        void SetWiredIPv6Setting(WiredIPv6Settings wiredIPv6Setting);

        WiredIPv6Settings GetWiredIPv6Setting();

        void SetWirelessIPv6Setting(WirelessIPv6Settings WirelessIPv6Setting);

        WirelessIPv6Settings GetWirelessIPv6Setting();

        void SetIPv4StaticMode(IPv4Settings staticIPSetting, bool shared);

        /// <summary>
        /// Unlike the static mode, the DHCP and sync modes take no arguments.
        /// </summary>
        void SetIPv4DHCPMode();

        void SetIPv4SyncMode();

        /// <summary>
        /// Unlike the IPv4 setters, this getter takes the interface whose settings it reads.
        /// </summary>
        IPv4Settings GetIPv4Settings(NetworkInterface networkInterface);

        void SetNetworkState(NetworkState networkState);
    }
}
