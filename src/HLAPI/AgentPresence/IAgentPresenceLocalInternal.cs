/*
 * Device calls of a local agent: StartPresence returns registration details, heartbeats pass a
 * session number, and shutdown passes a sequence number.
 */
namespace HLAPI.AgentPresence
{
    /// <summary>
    /// The backend of AgentPresenceLocalManager.
    /// </summary>
    internal interface IAgentPresenceLocalInternal
    {
        RegistrationDetails StartPresence(string applicationName);

        bool SendHeartbeat(uint sessionNumber, string applicationName, string deviceId);

        void ShutdownPresence(string applicationName, string deviceId, uint sequenceNumber);

        void CancelRebootAction();
    }
}
