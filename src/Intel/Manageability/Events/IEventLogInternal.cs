using System.Collections.Generic;

namespace Intel.Manageability.Events
{
    /// <summary>
    /// Device side of the event log. Every method throws EventLogManageabilityException on
    /// failure.
    /// </summary>
    internal interface IEventLogInternal
    {
        /// <summary>
        /// Returns up to numOfRecords records from index identifier (the first record is 1), each
        /// as the base64 text of its 21 bytes.
        /// </summary>
        List<string> GetRecords(uint identifier, uint numOfRecords);
    }
}
