// Stand-in for the WS-Management client library's exceptions (Intel.Management.Wsman).
using System;

namespace Intel.Management.Wsman
{
    /// <summary>A failed WS-Management call; for a fault, Message is the fault's reason text, then its detail text.</summary>
    public class WsmanException : Exception
    {
        public WsmanException(string message) : base(message)
        {
        }

        public WsmanException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>The DestinationUnreachable fault: the addressed instance does not exist.</summary>
    public class WsmanUnreachableException : WsmanException
    {
        public WsmanUnreachableException(string message) : base(message)
        {
        }
    }
}
