// Stand-in for the CIM framework's WS-Management client (Intel.Manageability.WSManagement):
// the library reads only the connection description from it; its calls go through
// Intel.Management.Wsman.
using System;

namespace Intel.Manageability.WSManagement
{
    public interface IWSManClient
    {
        ConnectionInfo Connection { get; }
    }

    public class DotNetWSManClient : IWSManClient, IDisposable
    {
        public DotNetWSManClient(ConnectionInfo connection)
        {
            Connection = connection;
        }

        public ConnectionInfo Connection { get; private set; }

        public void Dispose()
        {
        }
    }

    public class WSManException : Exception
    {
        public WSManException(string message) : base(message)
        {
        }

        public WSManException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
