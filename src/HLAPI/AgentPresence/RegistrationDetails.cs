namespace HLAPI.AgentPresence
{
    /// <summary>
    /// RegistrationDetails
    /// </summary>
    internal class RegistrationDetails
    {
        #region Internal Properties

        /// <summary>
        /// Get The Agent Session Number
        /// </summary>
        internal uint SessionNumber { get; set; }

        /// <summary>
        /// Gets the Agent Heartbeat Time
        /// </summary>
        internal ushort HeartbeatTime { get; set; }

        /// <summary>
        /// Gets the Registered Agent Identifier.
        /// </summary>
        internal string deviceId { get; set; }
        #endregion
    }
}
