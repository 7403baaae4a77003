using System;
using Intel.Manageability.Impl;

namespace Intel.Manageability.WebStorage
{
    /// <summary>
    /// Implements IWebStorage. It holds the connection details the instance hands it and owns
    /// nothing: the instance disposes them.
    /// </summary>
    internal class WebStorageManager : BaseImpl, IWebStorage, IDisposable
    {
        private ConnectionInfoEX connectionInfo;

        internal WebStorageManager(AMTInstanceManager amtInstanceManager, ConnectionInfoEX connectionInfo)
            : base(amtInstanceManager)
        {
            this.connectionInfo = connectionInfo;
        }

        public void Dispose()
        {
            connectionInfo = null;
        }
    }
}
