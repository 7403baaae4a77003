using System;
using System.Collections.Generic;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;

namespace Intel.Manageability.Events
{
    /// <summary>
    /// Event log access: registering a filter to the log and reading records. Every failure is
    /// rethrown as EventLogManageabilityException with the method name as its source.
    /// </summary>
    internal class EventLogManager : BaseImpl, IDisposable
    {
        private IEventLogInternal eventLogInternal;
        private bool _disposed;

        internal EventLogManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            eventLogInternal = new EventLogWSMAN(AMTInstance);
        }

        /// <summary>
        /// Makes events that pass the filter go to the log: the filter is written with LogOnEvent
        /// set, updating the filter with the same policy ID or creating it.
        /// </summary>
        public void RegisterToLog(Filter filter)
        {
            if (filter == null)
            {
                throw new EventLogManageabilityException("Cannot register a null filter to the log", "RegisterToLog", MachineAddress, EventLogFailures.GeneralError, string.Empty);
            }
            try
            {
                filter.LogOnEvent = true;
                PETEventManager petEventManager = AMTInstance.EventManager.PETEventsManager;
                if (petEventManager.GetFilterByID(filter.PolicyID) == null)
                {
                    petEventManager.CreateFilter(filter);
                }
                else
                {
                    petEventManager.UpdateFilter(filter);
                }
            }
            catch (PETEventsManageabilityException ex)
            {
                throw new EventLogManageabilityException(ex.Message, "RegisterToLog", MachineAddress, EventLogFailures.GeneralError, ex.Tip, ex);
            }
        }

        /// <summary>
        /// Returns up to numOfRecords records from startIndex (the first record is 1). The list is
        /// complete when returned, so it stays usable after the manager is disposed.
        /// </summary>
        public List<Record> GetRecords(uint startIndex, uint numOfRecords)
        {
            try
            {
                List<Record> records = new List<Record>();
                foreach (string record in eventLogInternal.GetRecords(startIndex, numOfRecords))
                {
                    records.Add(new Record(Convert.FromBase64String(record)));
                }
                return records;
            }
            catch (EventLogManageabilityException ex)
            {
                throw new EventLogManageabilityException(ex.Message, "GetRecords", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex);
            }
            catch (Exception ex)
            {
                throw new EventLogManageabilityException("Failed to read the event log records, " + ex.Message, "GetRecords", MachineAddress, EventLogFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Holds no resources; a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
