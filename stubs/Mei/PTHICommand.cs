// Stand-in for the ME interface library's HECI command class (Heci.PTHICommand): only the
// enums that src/Intel/Manageability/RemoteAccess/Triggers.cs names.
namespace Heci
{
    public class PTHICommand
    {
        public enum NetworkConnectionType
        {
            Unknown = 0,
            Wired = 1,
            Wireless = 2,
        }

        public enum ConnectionStatus
        {
            NotConnected = 0,
            Connecting = 1,
            Connected = 2,
        }

        public enum ConnectionTrigger
        {
            UserInitiated = 0,
            Alert = 1,
            Provisioning = 2,
            Periodic = 3,
        }
    }
}
