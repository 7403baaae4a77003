/*
 * Exposes a device's PET and WS-Eventing event features, creating each manager from the shared AMT
 * instance the first time its property is read and keeping it in a field for later reads.
 * PETEvents reads through PETEventsManager, so both return the same object. Dispose releases the
 * PET manager when one has been made.
 */
using System;
using Intel.Manageability.Events;
using Intel.Manageability.Interfaces;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// Holds the PET and WS-Eventing managers, each made on first use. The PET manager is also
    /// reached by its concrete type, for the filter and sender helpers the PET backend calls.
    /// </summary>
    internal class EventsManager : BaseImpl, IEvents, IDisposable
    {
        private PETEventManager petEventsManager;
        private WSEventsManager wsEventsManager;
        private bool _disposed;

        internal EventsManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
        }

        internal PETEventManager PETEventsManager
        {
            get
            {
                if (petEventsManager == null)
                {
                    petEventsManager = new PETEventManager(AMTInstance);
                }
                return petEventsManager;
            }
        }

        public IPETEvents PETEvents
        {
            get
            {
                return PETEventsManager;
            }
        }

        public IWSEvents WSEvents
        {
            get
            {
                if (wsEventsManager == null)
                {
                    wsEventsManager = new WSEventsManager(AMTInstance);
                }
                return wsEventsManager;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call returns here, so the PET manager is disposed at most once.
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                // The null-conditional call skips the dispose when the PET manager was never read,
                // because nothing was created.
                petEventsManager?.Dispose();
            }
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
