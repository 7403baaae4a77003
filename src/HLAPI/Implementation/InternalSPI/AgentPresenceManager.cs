using System;
using Intel.Manageability.AgentPresence;
using Intel.Manageability.Impl;

namespace HLAPI.Implementation.InternalSPI
{
    /// <summary>
    /// The Agent Presence feature: the local and the remote managers, each created on first use.
    /// </summary>
    class AgentPresenceManager : BaseImpl, IAgentPresence, IDisposable
    {
        private AgentPresenceLocalManager _local;
        private AgentPresenceRemoteManager _remote;
        private bool _disposed;

        public AgentPresenceManager(AMTInstanceManager context)
            : base(context)
        {
        }

        /// <summary>
        /// Gets the operations of an agent that runs on the machine.
        /// </summary>
        public IAgentPresenceLocal Local
        {
            get
            {
                return _local ?? (_local = new AgentPresenceLocalManager(this.AMTInstance));
            }
        }

        /// <summary>
        /// Gets the operations that manage the agents of the machine.
        /// </summary>
        public IAgentPresenceRemote Remote
        {
            get
            {
                return _remote ?? (_remote = new AgentPresenceRemoteManager(this.AMTInstance));
            }
        }

        #region IDisposeable members

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _local?.Dispose();
                    _remote?.Dispose();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
