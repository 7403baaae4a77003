/*
 * Forwards serial-over-LAN operations to the SOL member of a shared Redirection object so COM
 * callers can use them. The constructor subscribes to that member's status-change event and
 * re-raises it through its own OnStatusChange event with the original sender. StartSOL and
 * StartSOLWithTimeout give the two StartSOL overloads separate names for COM.
 */
using System;
using System.Runtime.InteropServices;
using Intel.Manageability.Impl;
using Intel.Manageability.Redirection;

namespace Intel.Manageability.COM
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("7634FFEF-C6A1-44c3-8E40-B2381D4C9A0A")]
    public class SOL : IRedirectionSOL
    {
        private Redirection _redirection;
        private bool _disposed;

        public SOL(Redirection redirection)
        {
            this._redirection = redirection;
            // There is no null check on the redirection here, so a null argument throws during
            // construction.
            this._redirection.SOL.OnStatusChange += SOL_OnStatusChange;
        }

        void SOL_OnStatusChange(object sender, SOLEventArgs e)
        {
            // Raising the event only when it has subscribers avoids a null invocation; the sender
            // is the inner SOL object.
            if (OnStatusChange != null)
                OnStatusChange(sender, e);
        }

        public void StartSOLWithTimeout(SOLTimeouts timeouts)
        {
            _redirection.SOL.StartSOL(timeouts);
        }

        /// <summary>
        /// Starting serial-over-Lan session with default timeouts.
        /// </summary>
        public void StartSOL()
        {
            _redirection.SOL.StartSOL();
        }

        public void StopSOL()
        {
            _redirection.SOL.StopSOL();
        }

        public void Write(string text)
        {
            _redirection.SOL.Write(text);
        }

        public void WriteBytes(byte[] text)
        {
            _redirection.SOL.WriteBytes(text);
        }

        public SOLState CurrentSessionState
        {
            get { return _redirection.SOL.CurrentSessionState; }
        }

        public SOLTimeouts Timeouts
        {
            get { return _redirection.SOL.Timeouts; }
        }

        public event EventHandler<SOLEventArgs> OnStatusChange;

        public bool GetInterfaceState()
        {
            return _redirection.SOL.GetInterfaceState();
        }

        public void SetInterfaceState(bool enabled)
        {
            _redirection.SOL.SetInterfaceState(enabled);
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes only the SOL member of the shared Redirection. The _disposed flag makes a
        /// second call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                    _redirection.SOL?.Dispose();

                _disposed = true;
            }
        }
        #endregion
    }
}
