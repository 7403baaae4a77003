// Stand-in for the CIM framework's managed-system handle (Intel.Manageability.ManagedSystem):
// it holds the connection description it was made with and owns it.
using System;

namespace Intel.Manageability
{
    public class ManagedSystem : IDisposable
    {
        public ManagedSystem(ConnectionInfo connectionInfo, string transport)
        {
            ConnectionInfo = connectionInfo;
            Transport = transport;
        }

        public ConnectionInfo ConnectionInfo { get; private set; }

        public string Transport { get; private set; }

        public void Dispose()
        {
            ConnectionInfo?.Dispose();
        }
    }
}
