using System;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// The network interfaces of the machine. The values are bits, so several interfaces can be
    /// combined; no combined value has a name of its own.
    /// </summary>
    [Flags]
    public enum NetworkInterface
    {
        /// <summary>The wired interface.</summary>
        Wired = 1,
        /// <summary>The wireless interface.</summary>
        Wireless = 2,
        /// <summary>Reserved, not supported.</summary>
        Reserved = 4
    }

    /// <summary>
    /// The mechanism that enabled a policy on an interface.
    /// </summary>
    public enum EnablingSource
    {
        /// <summary>Enabled through System Defense (user or default policy).</summary>
        SystemDefense,
        /// <summary>Enabled by Agent Presence.</summary>
        AgentPresence,
        /// <summary>Enabled by Environment Detection.</summary>
        EnvironmentDetection,
        /// <summary>Enabled by the heuristic filters.</summary>
        Heuristic
    }

    /// <summary>
    /// The anti-spoofing behaviour of a policy.
    /// </summary>
    public enum AntiSpoofingSupport
    {
        /// <summary>No anti-spoofing.</summary>
        Off = 0,
        /// <summary>An event on each match.</summary>
        EventOnMatch = 1,
        /// <summary>Matches are counted.</summary>
        Count = 2,
        /// <summary>Matches are counted and create an event.</summary>
        CountingAndEventOnMatch = 3,
        /// <summary>On, without counting or events (Intel AMT 6.0 and later).</summary>
        OnWithoutCountingOrEventOnMatch = 4
    }

    /// <summary>
    /// The traffic direction a filter applies to.
    /// </summary>
    public enum FilterDirection
    {
        /// <summary>Transmitted packets.</summary>
        Outgoing = 0,
        /// <summary>Received packets.</summary>
        Incoming = 1,
        /// <summary>Both directions; stored as one outgoing and one incoming filter.</summary>
        Both = 2
    }

    /// <summary>
    /// What a filter does with a matching packet.
    /// </summary>
    public enum FilterType
    {
        /// <summary>Count and pass the packet.</summary>
        StatisticsAndPass = 0,
        /// <summary>Count and drop the packet.</summary>
        StatisticsAndDrop = 1,
        /// <summary>Limit the rate of matching packets.</summary>
        RateLimit = 2
    }

    /// <summary>
    /// TCP header flags, one bit each as in the TCP header.
    /// </summary>
    [Flags]
    public enum TCPFlag
    {
        /// <summary>No flag.</summary>
        None = 0,
        /// <summary>FIN.</summary>
        FIN = 1,
        /// <summary>SYN.</summary>
        SYN = 2,
        /// <summary>RST.</summary>
        RST = 4,
        /// <summary>PSH.</summary>
        PUSH = 8,
        /// <summary>ACK.</summary>
        ACK = 16,
        /// <summary>URG.</summary>
        URG = 32,
        /// <summary>ECN-Echo.</summary>
        ECNE = 64,
        /// <summary>CWR.</summary>
        CWR = 128,
        /// <summary>NS.</summary>
        NS = 256
    }

    /// <summary>
    /// The TCP flag codes as the device lists them in TCPFlagsOn / TCPFlagsOff.
    /// </summary>
    internal enum AMTTCPFlag : ushort
    {
        FIN = 1,
        SYN = 2,
        RST = 3,
        PUSH = 4,
        ACK = 5,
        URG = 6,
        ECNE = 7,
        CWR = 8,
        NS = 9
    }

    /// <summary>
    /// The IP header address an IP filter matches.
    /// </summary>
    public enum HeaderIPAddress
    {
        /// <summary>The source address.</summary>
        Source,
        /// <summary>The destination address.</summary>
        Destination
    }

    /// <summary>
    /// The header ports a transport layer filter matches.
    /// </summary>
    public enum HeaderPortAddresses
    {
        /// <summary>A range of source ports.</summary>
        Source,
        /// <summary>A range of destination ports.</summary>
        Destination,
        /// <summary>One source port and one destination port.</summary>
        Both
    }

    /// <summary>
    /// The IP version of an IP filter.
    /// </summary>
    public enum IPVersion
    {
        /// <summary>IP version 4.</summary>
        IPv4 = 4,
        /// <summary>IP version 6.</summary>
        IPv6 = 6
    }
}
