using System;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// System Defense General capabilities
    /// </summary>
    public class GeneralSystemDefenseCapabilities
    {
        /// <summary>
        /// Only library code creates instances. Callers get them filled in from the device.
        /// </summary>
        internal GeneralSystemDefenseCapabilities() { }

        /// <summary>
        /// Gets the maximum supported policies.
        /// </summary>
        /// <value>
        /// The maximum supported policies.
        /// </value>
        public UInt32 MaxSupportedPolicies { get; internal set; }

        /// <summary>
        /// Gets the max supported filters.
        /// </summary>
        /// <value>
        /// The max supported filters.
        /// </value>
        public UInt32 MaxSupportedFilters { get; internal set; }

    }
}
