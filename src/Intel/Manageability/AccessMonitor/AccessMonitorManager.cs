using System;
using System.Collections.Generic;
using Intel.Manageability.Impl;

namespace Intel.Manageability.AccessMonitor
{
    /// <summary>
    /// Public entry point for the audit log. Creating it makes no device call.
    /// </summary>
    internal class AccessMonitorManager : BaseImpl, IAccessMonitor
    {
        private IAccessMonitorInternal accessMonitorInternal;

        internal AccessMonitorManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            accessMonitorInternal = new AccessMonitorWSMAN(this.AMTInstance);
        }

        public List<AuditRecord> ReadLog(out Guid iterator, out string reference)
        {
            return accessMonitorInternal.ReadLog(out iterator, out reference);
        }
    }
}
