using System;
using System.Collections.Generic;

namespace Intel.Manageability.AccessMonitor
{
    /// <summary>
    /// The access monitor functionality of Intel AMT: the device's audit log.
    /// </summary>
    public interface IAccessMonitor
    {
        /// <summary>
        /// Reads every record of the audit log.
        /// </summary>
        /// <param name="iterator">Guid.Empty: the whole log was read, nothing is left to continue</param>
        /// <param name="reference">The resource URI of the log that was read</param>
        /// <returns>The records, oldest first</returns>
        List<AuditRecord> ReadLog(out Guid iterator, out string reference);
    }
}
