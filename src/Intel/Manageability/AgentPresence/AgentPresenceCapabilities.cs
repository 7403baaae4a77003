namespace Intel.Manageability.AgentPresence
{
    /// <summary>
    /// Describes a agent presence system capabilities.
    /// </summary>
    public class AgentPresenceCapabilities
    {
        /// <summary>Initializes a new instance of the AgentPresenceCapabilities class describes a agent presence system capabilities</summary> 
        /// <param name="maxTotalAgents">Description None</param>
        /// <param name="maxTotalActions">Description None</param>
        /// <param name="minAgentActions">Description None</param>
        /// <param name="maxToatalEacAgents">Description None</param>
        public AgentPresenceCapabilities(int maxTotalAgents,
                                        int maxTotalActions,
                                        int minAgentActions,
                                        int maxToatalEacAgents)
        {
            // These values are stored without any range check.
            this.MaxTotalAgents = maxTotalAgents;
            this.MaxTotalActions = maxTotalActions;
            this.MinAgentActions = minAgentActions;
            this.MaxToatalEacAgents = maxToatalEacAgents;
        }

        /// <summary>Initializes a new instance of the AgentPresenceCapabilities class describes a agent presence system capabilities</summary> 
        /// <param name="maxTotalAgents">comment: maxTotalAgents type: Int sets the max agents the system support</param>
        /// <param name="maxTotalActions">comment: maxTotalActions type: Int sets the max actions the system support</param>
        /// <param name="minAgentActions">comment: minAgentActions type: Int sets the min actions the system support</param>
        public AgentPresenceCapabilities(int maxTotalAgents,
                                        int maxTotalActions,
                                        int minAgentActions)
        {
            this.MaxTotalAgents = maxTotalAgents;
            this.MaxTotalActions = maxTotalActions;
            this.MinAgentActions = minAgentActions;
            // The three-argument form leaves no room for EAC agents: the limit is 0.
            this.MaxToatalEacAgents = 0;
        }

        /// <summary>comment: maxTotalAgents type: Int sets the max agents the system support</summary>
        public int MaxTotalAgents { get; private set; }

        /// <summary>comment: maxTotalActions type: Int sets the max actions the system support (including EAC)</summary>
        public int MaxTotalActions { get; private set; }

        /// <summary>comment: minAgentActions type: Int sets the min actions the system support (including EAC)</summary>
        public int MinAgentActions { get; private set; }

        /// <summary>comment: maxTotalEacAgents type: Int sets the max EAC agents the system support</summary>
        public int MaxToatalEacAgents { get; private set; }
    }
}
