/*
 * Forwards every IDE-redirection call and property read to the IDER member of a shared Redirection
 * object, so COM callers can use it. The constructor subscribes to that member's status-change
 * event, and the wrapper re-raises it through its own OnStatusChange event with the original
 * sender. Each overload of StartIDER, StartIDERCD and StartIDERFloppy gets its own method name
 * here, because COM interfaces cannot expose overloads. Dispose releases only the IDER member, not
 * the Redirection that holds it.
 */
using Intel.Manageability.Impl;
using Intel.Manageability.Redirection;
using System;
using System.Runtime.InteropServices;

namespace Intel.Manageability.COM
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("F975D578-8DA9-4049-A28D-1F22F58EC913")]
    public class IDER : IRedirectionIDER
    {
        /// <summary>
        /// Passed in by the caller and not created here; RedirectionA hands the same instance to
        /// its SOL wrapper as well.
        /// </summary>
        private Redirection _redirection;
        /// <summary>
        /// Set after the first Dispose(bool) run so that later Dispose calls do nothing.
        /// </summary>
        private bool _disposed;

        public IDER(Redirection redirection)
        {
            this._redirection = redirection;
            // With a null redirection the wrapper is built without subscribing to any status
            // event.
            if (_redirection != null)
                    this._redirection.IDER.OnStatusChange += IDER_OnStatusChange;
        }

        void IDER_OnStatusChange(object sender, IDEREventArgs e)
        {
            // The null check skips raising the event when no COM client has subscribed; the sender
            // passed on is the inner IDER object, not this wrapper.
            if (OnStatusChange != null)
                OnStatusChange(sender, e);
        }

        public void StartIDER(string cd, string floppy)
        {
            _redirection.IDER.StartIDER(cd, floppy);
        }

        public void StartIDERCD(string cd)
        {
            _redirection.IDER.StartIDERCD(cd);
        }

        public void StartIDERFloppy(string floppy)
        {
            _redirection.IDER.StartIDERFloppy(floppy);
        }

        /// <summary>
        /// Maps to the three-argument StartIDER overload; the WithState, WithTimeoutAndState and
        /// WithTimeout names below follow the same scheme for the combined, CD-only and floppy-only
        /// starts.
        /// </summary>
        public void StartIDERWithTimeout(string cd, string floppy, IDERTimeouts timeouts)
        {
            _redirection.IDER.StartIDER(cd, floppy, timeouts);
        }

        public void StartIDERWithTimeoutAndState(string cd, string floppy, IDERTimeouts timeouts, RedirectState redirectionState)
        {
            _redirection.IDER.StartIDER(cd, floppy, timeouts, redirectionState);
        }

        public void StartIDERWithState(string cd, string floppy, RedirectState redirectionState)
        {
            _redirection.IDER.StartIDER(cd, floppy, redirectionState);
        }

        public void StartIDERCDWithTimeout(string cd, IDERTimeouts timeouts)
        {
            _redirection.IDER.StartIDERCD(cd, timeouts);
        }

        public void StartIDERCDWithTimeoutAndState(string cd, IDERTimeouts timeouts, RedirectState redirectionState)
        {
            _redirection.IDER.StartIDERCD(cd, timeouts, redirectionState);
        }

        public void StartIDERCDWithState(string cd, RedirectState redirectionState)
        {
            _redirection.IDER.StartIDERCD(cd, redirectionState);
        }

        public void StartIDERFloppyWithTimeout(string floppy, IDERTimeouts timeouts)
        {
            _redirection.IDER.StartIDERFloppy(floppy, timeouts);
        }

        public void StartIDERFloppyWithTimeoutAndState(string floppy, IDERTimeouts timeouts, RedirectState redirectionState)
        {
            _redirection.IDER.StartIDERFloppy(floppy, timeouts, redirectionState);
        }

        public void StartIDERFloppyWithState(string floppy, RedirectState redirectionState)
        {
            _redirection.IDER.StartIDERFloppy(floppy, redirectionState);
        }

        public void StopIDER()
        {
            _redirection.IDER.StopIDER();
        }

        public string CD
        {
            get { return _redirection.IDER.CD; }
        }

        public string Floppy
        {
            get { return _redirection.IDER.Floppy; }
        }

        public IDERState CurrentSessionState
        {
            get { return _redirection.IDER.CurrentSessionState; }
        }

        public event EventHandler<IDEREventArgs> OnStatusChange;

        public event EventHandler OnUserConsentRequired;

        public IDERStatistics GetStatistics()
        {
            return _redirection.IDER.GetStatistics();
        }

        public IDERTimeouts Timeouts
        {
            get { return _redirection.IDER.Timeouts; }
        }

        public bool GetInterfaceState()
        {
            return _redirection.IDER.GetInterfaceState();
        }

        public void SetInterfaceState(bool enabled)
        {
            _redirection.IDER.SetInterfaceState(enabled);
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Follows the usual dispose pattern. When disposing is true it disposes only the IDER
        /// member of the shared Redirection and leaves the Redirection itself to its owner; the
        /// null-conditional call tolerates a null IDER member.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                    _redirection.IDER?.Dispose();

                _disposed = true;
            }
        }
        #endregion
    }
}
