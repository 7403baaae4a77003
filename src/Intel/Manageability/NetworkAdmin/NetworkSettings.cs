namespace Intel.Manageability.NetworkAdmin
{
    /// <summary>
    /// General network settings of the device. PreferredAddressFamily and
    /// DHCPv6ConfigurationTimeout exist from 6.0 on; setting the settings there needs
    /// PreferredAddressFamily.
    /// </summary>
    public struct NetworkSettings
    {
        public bool NetworkInterfaceEnabled { get; set; }

        public bool WsmanOnlyMode { get; set; }

        public bool RmcpPingResponseEnabled { get; set; }

        public bool PingResponseEnabled { get; set; }

        public IPVersion? PreferredAddressFamily { get; set; }

        public int DHCPv6ConfigurationTimeout { get; set; }
    }
}
