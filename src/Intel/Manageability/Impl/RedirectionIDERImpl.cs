/*
 * Exposes IDE-R redirection by passing every call to the parent's redirectionImpl, which is also
 * used by the SOL feature object. The constructor hooks this object to the shared IDE-R status
 * event and adds one to the parent's MembersCounter. Dispose stops a live session, unhooks the
 * event and takes one off the counter. Every start overload ends in the four-argument StartIDER,
 * which fills in the missing image, the timeouts and the redirect state.
 */
using System;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Redirection;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// The IDE-R feature of a Redirection object. It forwards to the implementation object that
    /// SOL and IDE-R share, and disposes that object when the last of them is disposed. A start
    /// with one image only redirects a blank image of the other kind.
    /// </summary>
    internal class RedirectionIDERImpl : IRedirectionIDER
    {
        /// <summary>
        /// The parent owns the shared redirectionImpl and the MembersCounter, which the SOL object
        /// also reads and changes.
        /// </summary>
        private Redirection _parent;
        /// <summary>
        /// Lets Dispose run its body once, so each object lowers MembersCounter only one time; a
        /// repeated call would otherwise count down another feature object's share.
        /// </summary>
        private bool _disposed;

        internal RedirectionIDERImpl(Redirection parent)
        {
            _parent = parent;
            // Dispose removes this subscription; until then the shared implementation holds a
            // reference to this object through the event.
            _parent.redirectionImpl.StatusIDERChangedEvent += StatusIDERChanged;
            // With both an SOL and an IDE-R object created the counter is 2; disposing this one
            // leaves 1, so the shared implementation stays alive for SOL.
            _parent.MembersCounter++;
        }

        /// <summary>
        /// Raised on every state change.
        /// </summary>
        public event EventHandler<IDEREventArgs> OnStatusChange;

        /// <summary>
        /// Only the state is forwarded; the data argument is not passed to subscribers.
        /// </summary>
        private void StatusIDERChanged(IDERState state, object data)
        {
            // Reading the event into a local first means a handler removed between the null check
            // and the call cannot cause a NullReferenceException.
            EventHandler<IDEREventArgs> handler = OnStatusChange;
            if (handler != null)
            {
                handler(this, new IDEREventArgs(state));
            }
        }

        public void StartIDER(string cd, string floppy)
        {
            // No timeouts and an immediate redirect state are the defaults; the four-argument
            // overload turns null timeouts into a new IDERTimeouts.
            StartIDER(cd, floppy, null, RedirectState.IDER_SET_IMMEDIATELY);
        }

        public void StartIDER(string cd, string floppy, IDERTimeouts timeouts)
        {
            StartIDER(cd, floppy, timeouts, RedirectState.IDER_SET_IMMEDIATELY);
        }

        public void StartIDER(string cd, string floppy, RedirectState state)
        {
            StartIDER(cd, floppy, null, state);
        }

        public void StartIDER(string cd, string floppy, IDERTimeouts timeouts, RedirectState state)
        {
            // Only one blank image is tracked, so at least one image must be given.
            if (cd == null && floppy == null)
            {
                // Only null counts as missing here, so an empty string passes this check.
                throw new ArgumentException("A CD image or a floppy image is required");
            }
            RedirectionImpl impl = _parent.redirectionImpl;
            // init() runs before every start: closing both sessions releases the library client.
            impl.init();
            // For example, StartIDERCD("a.iso") reaches here with floppy null and sends "a.iso"
            // together with the path of a generated .img file.
            if (floppy == null)
            {
                floppy = impl.CreateDummyFile(".img");
            }
            if (cd == null)
            {
                cd = impl.CreateDummyFile(".iso");
            }
            // Timeouts that the caller supplies are passed on as given; null becomes a default
            // IDERTimeouts.
            impl.StartIDER(cd, floppy, timeouts ?? new IDERTimeouts(), state);
        }

        public void StartIDERCD(string cd)
        {
            // The CD and floppy overloads pass null for the other image, which the four-argument
            // StartIDER replaces with a blank file.
            StartIDER(cd, null);
        }

        public void StartIDERCD(string cd, IDERTimeouts timeouts)
        {
            StartIDER(cd, null, timeouts);
        }

        public void StartIDERCD(string cd, IDERTimeouts timeouts, RedirectState state)
        {
            StartIDER(cd, null, timeouts, state);
        }

        public void StartIDERCD(string cd, RedirectState state)
        {
            StartIDER(cd, null, state);
        }

        public void StartIDERFloppy(string floppy)
        {
            StartIDER(null, floppy);
        }

        public void StartIDERFloppy(string floppy, IDERTimeouts timeouts)
        {
            StartIDER(null, floppy, timeouts);
        }

        public void StartIDERFloppy(string floppy, IDERTimeouts timeouts, RedirectState state)
        {
            StartIDER(null, floppy, timeouts, state);
        }

        public void StartIDERFloppy(string floppy, RedirectState state)
        {
            StartIDER(null, floppy, state);
        }

        public void StopIDER()
        {
            // Calls stop whatever the session state is; Dispose, in contrast, stops only a
            // ConnectionAlive session.
            _parent.redirectionImpl.StopIDER();
        }

        public string CD
        {
            get { return _parent.redirectionImpl.CD; }
        }

        public string Floppy
        {
            get { return _parent.redirectionImpl.Floppy; }
        }

        public IDERState CurrentSessionState
        {
            get { return _parent.redirectionImpl.CurrentIDERSessionState; }
        }

        public IDERStatistics GetStatistics()
        {
            return _parent.redirectionImpl.GetIDERStatistics();
        }

        public IDERTimeouts Timeouts
        {
            get { return _parent.redirectionImpl.IDERTimeout; }
        }

        public bool GetInterfaceState()
        {
            return _parent.redirectionImpl.GetInterfaceState(RedirectionImpl.RedirectionType.IDER);
        }

        public void SetInterfaceState(bool enabled)
        {
            _parent.redirectionImpl.SetInterfaceState(enabled, RedirectionImpl.RedirectionType.IDER);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            RedirectionImpl impl = _parent.redirectionImpl;
            // Only ConnectionAlive triggers a stop; in any other state the session is left as it
            // is.
            if (impl.CurrentIDERSessionState == IDERState.ConnectionAlive)
            {
                impl.StopIDER();
            }
            // Unhooking comes before the shared object may be disposed, so no later IDE-R event
            // reaches this disposed object.
            impl.StatusIDERChangedEvent -= StatusIDERChanged;
            _parent.MembersCounter--;
            // Only the feature object that brings the count to zero disposes the shared
            // implementation, whichever of SOL or IDE-R that is.
            if (_parent.MembersCounter == 0)
            {
                impl.Dispose();
            }
        }
    }
}
