namespace Intel.Manageability.NetworkAdmin
{
    /// <summary>
    /// A network interface of the device.
    /// </summary>
    public enum NetworkInterface
    {
        Wired = 0,
        Wireless = 1,
    }

    /// <summary>
    /// An IP address family (the device's PreferredAddressFamily).
    /// </summary>
    public enum IPVersion
    {
        IPv4 = 0,
        IPv6 = 1,
    }

    /// <summary>
    /// The state of the manageability network (the device's AMTNetworkEnabled).
    /// </summary>
    public enum NetworkState : uint
    {
        Disabled = 0,
        Enabled = 1,
    }

    /// <summary>
    /// The power states in which the link is up, with the device's values.
    /// </summary>
    public enum LinkPolicy
    {
        S0_AC = 1,
        Sx_AC = 14,
        S0_DC = 16,
        Sx_DC = 224,
    }

    /// <summary>
    /// How the interface ID of the IPv6 address is made, with the device's values.
    /// </summary>
    public enum InterfaceIDType
    {
        Randomized = 0,
        IntelMACBased = 1,
        Manual = 2,
        Reserved = 3,
    }

    /// <summary>
    /// How the IPv4 address of the interface is configured.
    /// </summary>
    public enum IPv4ConfigMode
    {
        SharedDHCP,
        SyncedWithHost,
        DedicatedStatic,
        SharedStatic,
        SyncedDHCP,
        SyncedStatic,
    }

    /// <summary>
    /// How an IPv6 address was configured (the second field of the device's address info).
    /// </summary>
    public enum IPv6Type
    {
        LinkLocal = 0,
        DHCP = 1,
        Stateless = 2,
        Manual = 3,
    }

    /// <summary>
    /// The state of an IPv6 address (the third field of the device's address info).
    /// </summary>
    public enum IPv6State
    {
        Tentative = 0,
        Preferred = 1,
        Deprecated = 2,
        Invalid = 3,
    }
}
