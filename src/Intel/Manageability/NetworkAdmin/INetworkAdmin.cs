/*
 * Declares the network configuration contract as paired setters and getters. General settings and
 * DDNS can be handled together or separately, IPv4 by static settings or by a configuration mode,
 * and IPv6 per interface for its on/off state, with separate wired and wireless settings.
 */
namespace Intel.Manageability.NetworkAdmin
{
    /// <summary>
    /// The network settings of Intel AMT: general settings, DDNS, IPv4 and IPv6 of the wired and
    /// wireless interfaces.
    /// </summary>
    public interface INetworkAdmin
    {
        /// <summary>
        /// The three setter overloads write both groups or one group; the getter overloads below
        /// mirror them through out parameters.
        /// </summary>
        void SetGeneralSetting(NetworkSettings networksettings, DDNSSettings ddnsSettings);

        void SetGeneralSetting(NetworkSettings networksettings);

        void SetGeneralSetting(DDNSSettings ddnsSettings);

        void GetGeneralSetting(out NetworkSettings networksettings, out DDNSSettings ddnsSettings);

        void GetGeneralSetting(out NetworkSettings networksettings);

        void GetGeneralSetting(out DDNSSettings ddnsSettings);

        /// <summary>
        /// Takes a full static setting, optionally with a shared flag; the overload below takes
        /// only a mode.
        /// </summary>
        void SetIPv4Mode(IPv4Settings staticIPSetting, bool shared);

        void SetIPv4Mode(IPv4Settings staticIPSetting);

        void SetIPv4Mode(IPv4ConfigMode mode);

        IPv4Settings GetIPv4Settings();

        IPv4Settings GetIPv4Settings(NetworkInterface networkInerface);

        NetworkInterfaceSettings GetNetworkInterfaceSettings(NetworkInterface networkInerface);

        void SetIPv6State(NetworkInterface networkInterface, bool enable);

        bool GetIPv6State(NetworkInterface networkInterface);

        void SetWiredIPv6Setting(WiredIPv6Settings wiredIPv6Setting);

        WiredIPv6Settings GetWiredIPv6Setting();

        void SetWirelessIPv6Setting(WirelessIPv6Settings WirelessIPv6Setting);

        WirelessIPv6Settings GetWirelessIPv6Setting();

        /// <summary>
        /// Takes no interface argument, unlike the per-interface members above.
        /// </summary>
        void DisableNetwork();
    }
}
