using System.Collections.Generic;

namespace Intel.Manageability.AgentPresence
{
    /// <summary>
    /// The Agent Presence functionality of Intel AMT.
    /// </summary>
    public interface IAgentPresence
    {
        /// <summary>
        /// Gets the operations of an agent that runs on the machine.
        /// </summary>
        IAgentPresenceLocal Local { get; }

        /// <summary>
        /// Gets the operations that manage the agents of the machine.
        /// </summary>
        IAgentPresenceRemote Remote { get; }
    }

    /// <summary>
    /// The operations of an agent that runs on the machine.
    /// </summary>
    public interface IAgentPresenceLocal
    {
        /// <summary>
        /// Registers the agent and sends its heartbeats until the presence is shut down or expired.
        /// </summary>
        /// <param name="applicationName">The agent's application name.</param>
        void StartPresence(string applicationName);

        /// <summary>
        /// Shuts the agent's presence down.
        /// </summary>
        /// <param name="applicationName">The agent's application name.</param>
        void ShutdownPresence(string applicationName);

        /// <summary>
        /// Stops the agent's heartbeats, so that its presence expires.
        /// </summary>
        /// <param name="applicationName">The agent's application name.</param>
        void ExpirePresence(string applicationName);

        /// <summary>
        /// Cancels a pending reboot of the watchdog expiration action.
        /// </summary>
        void CancelRebootAction();
    }

    /// <summary>
    /// The operations that manage the agents of the machine.
    /// </summary>
    public interface IAgentPresenceRemote
    {
        /// <summary>
        /// Creates an agent, or replaces the agent of the same name.
        /// </summary>
        /// <param name="newAgent">The agent.</param>
        void CreateOrUpdateAgent(Agent newAgent);

        /// <summary>
        /// Deletes an agent.
        /// </summary>
        /// <param name="applicationName">The agent's application name.</param>
        void DeleteAgent(string applicationName);

        /// <summary>
        /// Deletes all agents.
        /// </summary>
        void DeleteAllAgents();

        /// <summary>
        /// Returns an agent.
        /// </summary>
        /// <param name="applicationName">The agent's application name.</param>
        Agent GetAgent(string applicationName);

        /// <summary>
        /// Returns all agents.
        /// </summary>
        List<Agent> GetAllAgents();

        /// <summary>
        /// Returns the Agent Presence capabilities.
        /// </summary>
        AgentPresenceCapabilities GetGeneralCapabilities();

        /// <summary>
        /// Sets the System Defense policy of an interface that the agents' actions activate.
        /// </summary>
        /// <param name="policyName">The System Defense policy name.</param>
        /// <param name="interfaceId">The network interface.</param>
        void SetSystemDefensePolicy(string policyName, NetworkInterface interfaceId);

        /// <summary>
        /// Returns the System Defense policy of an interface.
        /// </summary>
        /// <param name="interfaceId">The network interface.</param>
        Intel.Manageability.SystemDefense.Policy GetSystemDefensePolicy(NetworkInterface interfaceId);

        /// <summary>
        /// Removes the System Defense policy of an interface.
        /// </summary>
        /// <param name="interfaceId">The network interface.</param>
        void RemoveSystemDefensePolicy(NetworkInterface interfaceId);

        /// <summary>
        /// Sets the watchdog expiration action.
        /// </summary>
        /// <param name="watchDogExpirationAction">The expiration action.</param>
        void SetExpirationAction(WatchDogExpirationAction watchDogExpirationAction);

        /// <summary>
        /// Returns the watchdog expiration action.
        /// </summary>
        WatchDogExpirationAction GetExpirationAction();

        /// <summary>
        /// Enables or disables the expiration action on an agent's watchdog.
        /// </summary>
        /// <param name="applicationName">The agent's application name.</param>
        /// <param name="actionEnabled">Whether the action is enabled.</param>
        void ApplyActionOnWatchDog(string applicationName, bool actionEnabled);
    }
}
