/*
 * Gives COM clients one entry point for redirection. It builds a Redirection from the given
 * AMTInstance and passes that same object to SOL and IDER wrappers that are created on demand, so
 * both wrappers work on one Redirection. Dispose releases the two wrappers before the Redirection
 * they depend on.
 */
using System;
using System.Runtime.InteropServices;
using Intel.Manageability.Impl;
using Intel.Manageability.Redirection;

namespace Intel.Manageability.COM
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("C1F8FA61-562C-4b18-9286-9317C8724373")]
    public class RedirectionA : IRedirection
    {
        private SOL _sol;
        private IDER _ider;
        private Redirection _redirection;
        private bool _disposed;

        // Initialize a managed object that is visible to COM

        public RedirectionA(AMTInstance context)
        {
            // Reads context.instance directly, so a null context throws a NullReferenceException
            // here.
            this._redirection = new Redirection(context.instance);
        }

        #region IDisposable Support

        public IRedirectionSOL SOL
        {
            get
            {
                // Created on first access and then reused, so every caller gets the same wrapper
                // and its status-event subscription is made only once.
                if (_sol == null)
                    _sol = new SOL(_redirection);

                return _sol;
            }
        }

        public IRedirectionIDER IDER
        {
            get
            {
                if (_ider == null)
                    _ider = new IDER(_redirection);

                return _ider;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // The wrappers are disposed first because they dispose members of the shared
                    // Redirection; the Redirection itself is disposed last.
                    _sol?.Dispose();
                    _ider?.Dispose();
                    _redirection?.Dispose();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
