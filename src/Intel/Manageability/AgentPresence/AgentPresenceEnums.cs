namespace Intel.Manageability.AgentPresence
{
    /// <summary>
    /// The network interface of an Agent Presence policy. The value is the number of the
    /// interface's Ethernet port.
    /// </summary>
    public enum NetworkInterface
    {
        /// <summary>The wired interface.</summary>
        Wired = 0,
        /// <summary>The wireless interface.</summary>
        Wireless = 1
    }

    /// <summary>
    /// The state of an agent watchdog.
    /// </summary>
    public enum AgentState
    {
        /// <summary>The agent has not started.</summary>
        NotStarted = 0,
        /// <summary>The agent stopped.</summary>
        Stopped = 1,
        /// <summary>The agent is running.</summary>
        Running = 2,
        /// <summary>The agent's presence expired.</summary>
        Expired = 3,
        /// <summary>The agent is suspended.</summary>
        Suspended = 4
    }

    /// <summary>
    /// The System Defense action of a state transition.
    /// </summary>
    public enum ActionSystemDefense
    {
        /// <summary>Activate the Agent Presence policy.</summary>
        ActivatePolicy = 0,
        /// <summary>Deactivate the Agent Presence policy.</summary>
        DeactivatePolicy = 1
    }

    /// <summary>
    /// What the machine does when a watchdog expires.
    /// </summary>
    public enum ExpirationAction
    {
        /// <summary>Nothing.</summary>
        None = 0,
        /// <summary>Reboot the machine.</summary>
        Reboot = 1
    }
}
