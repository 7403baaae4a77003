namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// System defense capabilities
    /// </summary>
    public class NetworkInterfaceSystemDefenseCapabilities
    {

        /// <summary>
        /// Only library code creates instances and sets the limits. Consumers read them but cannot
        /// build or change them.
        /// </summary>
        internal NetworkInterfaceSystemDefenseCapabilities() { }

        /// <summary>
        /// Gets the maximum IPv4 tx filters.
        /// </summary>
        /// <value>
        /// The maximum IPv4 tx filters.
        /// </value>
        public ushort IPv4MaxTxFilters { get; internal set; }

        /// <summary>
        /// Gets the maximum IPv4 tx counters.
        /// </summary>
        /// <value>
        /// The maximum IPv4 tx counters.
        /// </value>
        public ushort IPv4MaxTxCounters { get; internal set; }

        /// <summary>
        /// Gets the maximum IPv4 rx filters.
        /// </summary>
        /// <value>
        /// The maximum IPv4 rx filters.
        /// </value>
        public ushort IPv4MaxRxFilters { get; internal set; }

        /// <summary>
        /// Gets the maximum IPv4 rx counters.
        /// </summary>
        /// <value>
        /// The maximum IPv4 rx counters.
        /// </value>
        public ushort IPv4MaxRxCounters { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether [IPv4 anti spoofing capable].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [IPv4 anti spoofing capable]; otherwise, <c>false</c>.
        /// </value>
        public bool IPv4AntiSpoofingCapable { get; internal set; }

        /// <summary>
        /// Gets the maximum IPv6 tx filters.
        /// </summary>
        /// <value>
        /// The maximum IPv6 tx filters.
        /// </value>
        public ushort IPv6MaxTxFilters { get; internal set; }

        /// <summary>
        /// Gets the maximum IPv6 tx counters.
        /// </summary>
        /// <value>
        /// The maximum IPv6 tx counters.
        /// </value>
        public ushort IPv6MaxTxCounters { get; internal set; }

        /// <summary>
        /// Gets the maximum IPv6 rx filters.
        /// </summary>
        /// <value>
        /// The maximum IPv6 rx filters.
        /// </value>
        public ushort IPv6MaxRxFilters { get; internal set; }

        /// <summary>
        /// Gets the maximum IPv6 rx counters.
        /// </summary>
        /// <value>
        /// The maximum IPv6 rx counters.
        /// </value>
        public ushort IPv6MaxRxCounters { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether [IPv6 anti spoofing capable].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [IPv6 anti spoofing capable]; otherwise, <c>false</c>.
        /// </value>
        public bool IPv6AntiSpoofingCapable { get; internal set; }

        /// <summary>
        /// Gets the ratio between IPv6 to IPv4.
        /// </summary>
        /// <value>
        /// The IPv6 to IPv4 ratio.
        /// </value>
        public ushort IPv6ToIPv4Ratio { get; internal set; }
    }
}
