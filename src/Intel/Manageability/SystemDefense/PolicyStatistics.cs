using System;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// System Defense policy statisitcs
    /// </summary>
    public class PolicyStatistics
    {
        /// <summary>
        /// Only library code creates this. Each value is a snapshot read from the device and does
        /// not update afterwards.
        /// </summary>
        internal PolicyStatistics () { }

        /// <summary>
        /// Gets the policy read count
        /// </summary>
        /// <value>
        /// The policy read count.
        /// </value>
        public UInt32 ReadCount { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the policy was filed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [filter matched]; otherwise, <c>false</c>.
        /// </value>
        public bool FilterMatched { get; internal set; }

        /// <summary>
        /// Gets the policy activation time.
        /// </summary>
        /// <value>
        /// The activation time.
        /// </value>
        public DateTime ActivationTime { get; internal set; }

        /// <summary>
        /// Gets the policy last reset time (when the "ReadCount” was cleared).
        /// </summary>
        /// <value>
        /// The last reset time.
        /// </value>
        public DateTime LastResetTime { get; internal set; }
    }
}
