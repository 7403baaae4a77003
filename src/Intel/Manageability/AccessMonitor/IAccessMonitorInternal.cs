using System;
using System.Collections.Generic;

namespace Intel.Manageability.AccessMonitor
{
    /// <summary>
    /// Device side of the access monitor feature. Throws AccessMonitorManageabilityException on
    /// failure.
    /// </summary>
    internal interface IAccessMonitorInternal
    {
        List<AuditRecord> ReadLog(out Guid iterator, out string reference);
    }
}
