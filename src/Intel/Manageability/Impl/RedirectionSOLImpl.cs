using System;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Redirection;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// The SOL feature of a Redirection object. It forwards to the implementation object that
    /// SOL and IDE-R share, and disposes that object when the last of them is disposed.
    /// </summary>
    internal class RedirectionSOLImpl : IRedirectionSOL
    {
        private Redirection _parent;
        private bool _disposed;

        internal RedirectionSOLImpl(Redirection parent)
        {
            _parent = parent;
            _parent.redirectionImpl.StatusSOLChangedEvent += StatusSOLChanged;
            _parent.MembersCounter++;
        }

        /// <summary>
        /// Raised on every state change and for every chunk of received text.
        /// </summary>
        public event EventHandler<SOLEventArgs> OnStatusChange;

        private void StatusSOLChanged(SOLState state, object data)
        {
            EventHandler<SOLEventArgs> handler = OnStatusChange;
            if (handler != null)
            {
                handler(this, new SOLEventArgs(state, data as byte[]));
            }
        }

        public void StartSOL()
        {
            StartSOL(null);
        }

        public void StartSOL(SOLTimeouts timeouts)
        {
            // init() runs before every start: closing both sessions releases the library client.
            _parent.redirectionImpl.init();
            _parent.redirectionImpl.StartSOLSession(timeouts ?? new SOLTimeouts());
        }

        public void StopSOL()
        {
            _parent.redirectionImpl.StopSOL();
        }

        public void Write(string text)
        {
            _parent.redirectionImpl.Write(text);
        }

        public void WriteBytes(byte[] buffer)
        {
            _parent.redirectionImpl.WriteBytes(buffer);
        }

        public SOLState CurrentSessionState
        {
            get { return _parent.redirectionImpl.CurrentSOLSessionState; }
        }

        public SOLTimeouts Timeouts
        {
            get { return _parent.redirectionImpl.SOLTimeout; }
        }

        public bool GetInterfaceState()
        {
            return _parent.redirectionImpl.GetInterfaceState(RedirectionImpl.RedirectionType.SOL);
        }

        public void SetInterfaceState(bool enabled)
        {
            _parent.redirectionImpl.SetInterfaceState(enabled, RedirectionImpl.RedirectionType.SOL);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            RedirectionImpl impl = _parent.redirectionImpl;
            SOLState state = impl.CurrentSOLSessionState;
            if (state == SOLState.ConnectionAlive || state == SOLState.DataAvailable)
            {
                impl.StopSOL();
            }
            impl.StatusSOLChangedEvent -= StatusSOLChanged;
            _parent.MembersCounter--;
            if (_parent.MembersCounter == 0)
            {
                impl.Dispose();
            }
        }
    }
}
