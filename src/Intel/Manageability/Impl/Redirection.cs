/*
 * Entry point for the SOL and IDER redirection features. The first read of either property lazily
 * creates one shared RedirectionImpl over the instance manager, and each property then creates its
 * own wrapper once, passing this object so the wrapper can reach redirectionImpl and
 * MembersCounter. Disposing disposes only the wrappers that were actually created.
 */
using System;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Redirection;
using Intel.Manageability.Utils;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// This is a class for the Redirection module. 
    /// </summary>
    public class Redirection : IRedirection, IDisposable
    {
        #region fields
        private AMTInstanceManager _context;
        /// <summary>
        /// Shared by the SOL and IDER wrappers. It is created by whichever property is read first
        /// and reused by the other.
        /// </summary>
        private RedirectionImpl _redirectionImpl;
        private IRedirectionSOL _SOL;
        private IRedirectionIDER _IDER;
        /// <summary>
        /// Read and written only through MembersCounter, which guards each access with _Lock.
        /// </summary>
        private int _MembersCounter;
        private object _Lock = new object();

        #endregion
        internal Redirection(AMTInstanceManager context)
        {
            _context = context;
        }

        #region IRedirection members

        /// <summary>
        /// The SOL property.
        /// </summary>
        public IRedirectionSOL SOL
        {
            get
            {
                // Neither property getter takes _Lock, so the null checks and creation here are
                // not synchronized between threads.
                if (redirectionImpl == null)
                {
                    redirectionImpl = new Intel.Manageability.CimFrameworkSPIImpl.RedirectionImpl(_context);
                }
                if (_SOL == null)
                {
                    // The wrapper receives this object rather than the RedirectionImpl, so it
                    // reads redirectionImpl through the internal property.
                    _SOL = new RedirectionSOLImpl(this);
                }
                return _SOL;
            }
        }
        /// <summary>
        /// The IDER property.
        /// </summary>
        public IRedirectionIDER IDER
        {
            get
            {
                if (redirectionImpl == null)
                {
                    redirectionImpl = new Intel.Manageability.CimFrameworkSPIImpl.RedirectionImpl(_context);
                }
                if (_IDER == null)
                {
                    _IDER = new RedirectionIDERImpl(this);
                }
                return _IDER;
            }
        }
        #endregion

        #region internal Properties
        internal RedirectionImpl redirectionImpl
        {
            get { return _redirectionImpl; }
            set { _redirectionImpl = value; }
        }

        internal int MembersCounter
        {
            get
            {
                // Each get and each set is locked on its own. An increment written as a get
                // followed by a set therefore spans two separate lock acquisitions.
                lock (_Lock)
                {
                    return _MembersCounter;
                }
            }
            set
            {
                lock (_Lock)
                {
                    _MembersCounter = value;
                }
            }
        }
        #endregion

        #region IDisposable Members
        private bool _disposed;

        /// <summary>
        /// Runs its body once; _disposed is set at the end, so later calls return immediately.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // A wrapper is non-null only if its property was read, so unused features are
                // never created just to be disposed.
                if (_SOL != null)
                {
                    _SOL.Dispose();
                }
                if (_IDER != null)
                {
                    _IDER.Dispose();
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
