using System.Collections.Generic;
using Intel.Manageability.AgentPresence;

namespace HLAPI.AgentPresence
{
    /// <summary>
    /// The backend of AgentPresenceRemoteManager. An agent is created or updated in two steps:
    /// RemoveAndGetExistAgent, then CreateAgent with the removed agent as the backup.
    /// </summary>
    internal interface IAgentPresenceRemoteInternal
    {
        Agent RemoveAndGetExistAgent(Agent agent);

        void CreateAgent(Agent agent, Agent backupAgent);

        void DeleteAgent(string applicationName);

        void DeleteAllAgents();

        Agent GetAgent(string applicationName);

        List<Agent> GetAllAgents();

        AgentPresenceCapabilities GetGeneralCapabilities();

        void SetSystemDefensePolicy(string policyName, Intel.Manageability.AgentPresence.NetworkInterface interfaceID);

        Intel.Manageability.SystemDefense.Policy GetSystemDefensePolicy(Intel.Manageability.AgentPresence.NetworkInterface interfaceId);

        void RemoveSystemDefensePolicy(Intel.Manageability.AgentPresence.NetworkInterface interfaceID);

        void SetExpirationAction(WatchDogExpirationAction watchDogExpirationAction);

        WatchDogExpirationAction GetExpirationAction();

        void ApplyActionOnWatchDog(string applicationName, bool actionEnabled);
    }
}
