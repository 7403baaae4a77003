using System;

namespace Intel.Manageability.Redirection
{
    /// <summary>
    /// Data of a SOL state change: the new state and, for DataAvailable, the bytes received.
    /// </summary>
    public class SOLEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        /// <param name="state">The session state.</param>
        /// <param name="data">The bytes received, or null.</param>
        public SOLEventArgs(SOLState state, byte[] data)
        {
            State = state;
            Data = data;
        }

        /// <summary>The session state.</summary>
        public SOLState State { get; private set; }

        /// <summary>The bytes received, or null when the event carries none.</summary>
        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// Data of an IDE-R state change.
    /// </summary>
    public class IDEREventArgs : EventArgs
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        /// <param name="state">The session state.</param>
        public IDEREventArgs(IDERState state)
        {
            State = state;
        }

        /// <summary>The session state.</summary>
        public IDERState State { get; private set; }
    }
}
