/*
 * Reads, clears and freezes the event log of an Intel AMT device through a SOAP event manager
 * service, and reports each failure as an EventLogManageabilityException carrying the device
 * address. The constructor builds two SOAP service proxies and binds both to the caller's
 * connection info. Every public method then makes one event manager call, or a loop of them when
 * reading all records. A transport exception becomes a general error that wraps it, and a
 * non-success status becomes an error holding the status text. Records are packed into a 21-byte
 * layout and returned as Base64 strings. Dispose releases both proxies.
 */
using System;
using System.Collections.Generic;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Events;

namespace Intel.Manageability.EOI
{
    internal class EOIEventLog : IEventLogInternal, IDisposable
    {
        /// <summary>
        /// Kept only to read the WS-Man address that goes into every exception.
        /// </summary>
        private AMTInstanceManager amt;
        private EventManagerInterface.EventManagerService managerService;
        private NetworkAdministrationInterface.NetworkAdministrationService netWorkAdministrationService;
        /// <summary>
        /// Fixed capacity used only as the divisor in GetPercentageLog, so 195 stored records
        /// report 50 percent.
        /// </summary>
        private const int MAX_NUMBER_OF_RRECORDS = 390;
        private const int Capabilities_Size = 4;
        /// <summary>
        /// The offsets below describe the packed record: bytes 0 to 3 hold the timestamp, bytes 4
        /// to 12 hold one byte each, and bytes 13 to 20 hold the event data, for 21 bytes in all.
        /// </summary>
        private const int TIME_STAMP_START = 0;
        private const int TIME_STAMP_LENGTH = 4;
        private const int DEVICE_ADDRESS_LOCATION = 4;
        private const int SENSOR_TYPE_LOCATION = 5;
        private const int EVENT_TYPE_LOCATION = 6;
        private const int EVENT_OFFSET_LOCATION = 7;
        private const int EVENT_SOURCE_TYPE_LOCATION = 8;
        private const int EVENT_SEVERITY_LOCATION = 9;
        private const int SENSOR_NUMBER_LOCATION = 10;
        private const int ENTITY_LOCATION = 11;
        private const int ENTITY_INSTANCE_LOCATION = 12;
        /// <summary>
        /// EVENT_DATA_START plus EVENT_DATA_LENGTH (13 + 8 = 21) is both the end of the record and
        /// the size of the buffer in GetAllRecords.
        /// </summary>
        private const int EVENT_DATA_START = 13;
        private const int EVENT_DATA_LENGTH = 8;

        #region C-tor
        /// <summary>
        /// Both proxies must be bound to ConnectionInfoEX here, before any method below calls them.
        /// </summary>
        public EOIEventLog(AMTInstanceManager context)
        {
            this.amt = context;
            this.managerService = new EventManagerInterface.EventManagerService();
            this.netWorkAdministrationService = new NetworkAdministrationInterface.NetworkAdministrationService();

            HLAPI.General.SOAPConnection.SOAPServiceInit(
                this.netWorkAdministrationService, 
                context.ConnectionInfoEX);

            HLAPI.General.SOAPConnection.SOAPServiceInit(
                this.managerService, 
                context.ConnectionInfoEX);
        }
        #endregion C-tor


        /// <summary>
        /// Checks if the log is frozen.
        /// </summary>
        /// <returns>Returns the freeze state.</returns>
        public bool IsLogFrozen()
        {
            uint returnValue, totalRecordCount, numberOfRecords;
            bool isLogArtificallyFrozen;

            try
            {
                // Only the status code and the frozen flag are used; the two record counts are
                // discarded.
                returnValue = this.managerService.GetEventLogStatus(out totalRecordCount, out numberOfRecords, out returnValue, out isLogArtificallyFrozen);
            }
            catch (Exception e)
            {
                throw new EventLogManageabilityException("Failed to retrieve log freeze state", "IsLogFrozen", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty, e);
            }

            // A status failure has no inner exception, which separates it from the transport
            // failure above.
            if (returnValue != (uint)PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new EventLogManageabilityException("Failed to retrieve log freeze state. Failure reason: " + StatusCodes.ToString((PT_STATUS)returnValue), "IsLogFrozen", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty);
            }

            return isLogArtificallyFrozen;
        }


        /// <summary>
        /// Gets the percentage of records in the event log.
        /// </summary>
        /// <returns>Returns the percentage of records in the event log.</returns>
        public int GetPercentageLog()
        {
            const uint reqStartIndex = 1;

            uint reqRecCount;      // Returns the number of records retrieved 
            uint totalRecordCount;
            EventManagerInterface.EventLogRecordType[] recordsList;
            uint returnValue;

            try
            {
                // Reads from index 1 only to learn the total record count; the returned records
                // are thrown away.
                returnValue = this.managerService.ReadEventLogRecords(reqStartIndex, out totalRecordCount, out reqRecCount, out recordsList);
            }
            catch (Exception e)
            {
                throw new EventLogManageabilityException("Failed to retrieve log entries percentage. Failure reason: " + e.Message, "GetPercentageLog", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty, e);
            }

            if (returnValue != (uint)PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new EventLogManageabilityException("Failed to retrieve log entries percentage. Failure reason: " + StatusCodes.ToString((PT_STATUS)returnValue), "GetPercentageLog", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty);
            }

            // If buffer has no events in it
            if ((totalRecordCount == 0) || (reqRecCount == 0))
            {
                // An empty read reports 0 even if the total count is non-zero.
                return 0;
            }

            // Integer division truncates: 100 records give 10000 / 390 = 25.
            return (int)((totalRecordCount * 100) / MAX_NUMBER_OF_RRECORDS);
        }


        /// <summary>
        /// Gets the current number of records in the buffer.
        /// </summary>
        /// <returns>Returns the current number of records in the buffer.</returns>
        public int GetCurrentNumberOfRecords()
        {
            const uint reqStartIndex = 1;

            uint totalRecordCount;
            uint reqRecCount;
            uint returnValue;

            try
            {
                EventManagerInterface.EventLogRecordType[] recordsList;
                // Same read as GetPercentageLog; only totalRecordCount is returned, not the number
                // read in this batch.
                returnValue = this.managerService.ReadEventLogRecords(reqStartIndex, out totalRecordCount, out reqRecCount, out recordsList);
            }
            catch (Exception e)
            {
                throw new EventLogManageabilityException("Failed to retrieve current number of records.", "GetCurrentNumberOfRecords", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty, e);
            }

            if (returnValue != (uint)PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new EventLogManageabilityException("Failed to retrieve current number of records.", "GetCurrentNumberOfRecords", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty);
            }

            // Returns the current number of records in the buffer.
            return (int)totalRecordCount;
        }


        /// <summary>
        /// Pause the recording the log.
        /// </summary>
        /// <param name="Freeze">The Freeze state (true=Freeze, false=un-Freeze)</param>
        public void FreezeLog(bool Freeze)
        {
            uint returnValue;

            try
            {
                // One service call covers both directions: true freezes the log and false
                // unfreezes it.
                returnValue = this.managerService.FreezeEventLog(Freeze);
            }
            catch (Exception e)
            {
                throw new EventLogManageabilityException("Failed to freeze the event log. failure reason: " + e.Message, "FreezeLog", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty, e);
            }

            if (returnValue != (uint)PT_STATUS.PT_STATUS_SUCCESS)
            {
                EventLogFailures failureReason;
                // The flash write limit status gets its own failure reason so callers can tell it
                // apart from other errors.
                if (returnValue == (uint)PT_STATUS.PT_STATUS_FILE_WRITE_INT_LIMIT_EXCEEDED)
                {
                    failureReason = EventLogFailures.FlashWriteLimitExceeded;
                }
                else
                {
                    failureReason = EventLogFailures.GeneralError;
                }

                throw new EventLogManageabilityException("Failed to freeze the event log. Failure reason: " + StatusCodes.ToString((PT_STATUS)returnValue), "FreezeLog", amt.WsManConnection.Address, failureReason, string.Empty);
            }
        }


        /// <summary>
        /// Clears the event log data.
        /// </summary>
        public void ClearLog()
        {
            uint returnValue;

            try
            {
                // Clearing a frozen log fails with a status of its own, handled below.
                returnValue = this.managerService.ClearEventLog();
            }
            catch (Exception e)
            {
                throw new EventLogManageabilityException("Faild to clear log. Failure reason: " + e.Message, "ClearLog", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty, e);
            }

            if (returnValue != (uint)PT_STATUS.PT_STATUS_SUCCESS)
            {
                EventLogFailures failureReason;
                string hint = string.Empty;

                // Each known status maps to a specific failure reason, and any other status
                // becomes a general error.
                switch (returnValue)
                {
                    case (uint)PT_STATUS.PT_STATUS_FILE_WRITE_INT_LIMIT_EXCEEDED:
                        failureReason = EventLogFailures.FlashWriteLimitExceeded;
                        break;

                    // To clear a frozen log, call FreezeLog(false) first, then ClearLog.
                    case (uint)PT_STATUS.PT_STATUS_CLEAR_LOG_FROZEN:
                        failureReason = EventLogFailures.EventLogFrozen;
                        hint = "For unfreeze the event log, Use FreezeLog function";
                        break;

                    default:
                        failureReason = EventLogFailures.GeneralError;
                        break;
                }

                throw new EventLogManageabilityException("Failed to clear log. Failure status: " + StatusCodes.ToString((PT_STATUS)returnValue), "ClearLog", amt.WsManConnection.Address, failureReason, hint);
            }
        }


        /// <summary>
        /// Retrieves all event log records.
        /// </summary>
        /// <returns> Returns all event log records.</returns>
        public List<string> GetAllRecords()
        {
            // Record indices start at 1, matching the start index the other read methods use.
            uint firstIndex = 1;
            uint lastIndex;
            uint resultLength = 0;
            EventManagerInterface.EventLogRecordType[] result;
            // One buffer is reused for every record. Each conversion overwrites all 21 bytes, so
            // nothing from the previous record remains.
            byte[] byteArray = new byte[EVENT_DATA_START + EVENT_DATA_LENGTH];
            uint returnValue;

            List<string> eventLogRecords = new List<string>();

            do
            {
                try
                {
                    // lastIndex receives the total record count and resultLength the number of
                    // records returned in this batch.
                    returnValue = this.managerService.ReadEventLogRecords(firstIndex, out lastIndex, out resultLength, out result);
                }
                catch (Exception e)
                {
                    throw new EventLogManageabilityException("Failed to retrieve event log records. Failure reason: " + e.Message, "GetAllRecords", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty, e);
                }

                // One failed batch discards the records already collected, because the exception
                // leaves the method.
                if (returnValue != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new EventLogManageabilityException("Failed to retrieve event log records. Failure status: " + StatusCodes.ToString((PT_STATUS)returnValue), "GetAllRecords", amt.WsManConnection.Address, EventLogFailures.GeneralError, string.Empty);
                }

                if (result != null)
                {
                    // The loop walks result directly, so a null array from a successful call is
                    // skipped here.
                    foreach (EventManagerInterface.EventLogRecordType eventLogRecord in result)
                    {
                        eventLogRecords.Add(EventLogRecordTypeToString(eventLogRecord, ref byteArray));
                    }
                }

                // Moves past the batch just read. Example: with 5 records, a first batch of 3
                // gives firstIndex 4, which is at most 5, so the loop runs again. A second batch
                // of 2 gives 6, and the loop ends. With an empty log the total is 0, so 1 is
                // greater than 0 and the loop stops after one call.
                firstIndex += resultLength;

            } while (firstIndex <= lastIndex);

            return eventLogRecords;
        }


        /// <summary>
        /// Retrieves event log records from a given index to a given end index.
        /// </summary>
        /// <param name="identifier">The starting index in the log.</param>
        /// <param name="numOfRecords">The last index to retrieve</param>
        public List<string> GetRecords(uint identifier, uint numOfRecords)
        {
            // Not supported for Intel AMT FW versions earlier than 4.0.
            throw new EventLogManageabilityException("Get Specific Event Log records is not supported in Intel AMT FW versions earlier than 4.0.", "GetRecords", amt.WsManConnection.Address, EventLogFailures.NotSupported, string.Empty);
        }


        /// <summary>
        /// Returns an object '[TimeStamp(4),DeviceAddress(1), SensorType(1),EventType(1),EventOffset(1), EventSourceType(1), EventSeverity(1), SensorNumber(1), Entity(1),EntityInstance(1), (EventData) - Temperature(1), Voltage(1), Current(1), Reserved1(1), Reserved2(1), Reserved3(1), Reserved4(1), Reserved5(1) '
        /// that contains the fields of the event log record. 
        /// </summary>
        /// <param name="eventLogRecord">Event that describes a change in the system.</param>
        /// <param name="recordAsBytes">The record data as array of bytes.</param>
        private static string EventLogRecordTypeToString(EventManagerInterface.EventLogRecordType eventLogRecord, ref byte[] recordAsBytes)
        {
            // Keeps only the first four bytes of the converted timestamp, in the byte order
            // BitConverter uses on the host.
            Array.Copy(BitConverter.GetBytes(eventLogRecord.TimeStamp), 0, recordAsBytes, TIME_STAMP_START, TIME_STAMP_LENGTH);
            recordAsBytes[DEVICE_ADDRESS_LOCATION] = eventLogRecord.DeviceAddress;
            recordAsBytes[SENSOR_TYPE_LOCATION] = eventLogRecord.EventSensorType;
            recordAsBytes[EVENT_TYPE_LOCATION] = eventLogRecord.EventType;
            recordAsBytes[EVENT_OFFSET_LOCATION] = eventLogRecord.EventOffset;
            recordAsBytes[EVENT_SOURCE_TYPE_LOCATION] = eventLogRecord.EventSourceType;
            recordAsBytes[EVENT_SEVERITY_LOCATION] = eventLogRecord.EventSeverity;
            recordAsBytes[SENSOR_NUMBER_LOCATION] = eventLogRecord.SensorNumber;
            recordAsBytes[ENTITY_LOCATION] = eventLogRecord.Entity;
            recordAsBytes[ENTITY_INSTANCE_LOCATION] = eventLogRecord.EntityInstance;
            // Copies exactly eight bytes. Array.Copy throws an ArgumentException if EventData is
            // shorter.
            Array.Copy(eventLogRecord.EventData, 0, recordAsBytes, EVENT_DATA_START, EVENT_DATA_LENGTH);

            // Because 21 bytes divide evenly by 3, each record becomes a 28-character Base64
            // string with no padding.
            return Convert.ToBase64String(recordAsBytes);
        }

        #region IDisposable Members
        /// <summary>
        /// Makes later Dispose calls return at once instead of disposing the proxies again.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// The proxies are released only when disposing is true. The flag is set in either case, so
        /// a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                managerService.Dispose();
                netWorkAdministrationService.Dispose();
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is skipped because both proxies have already been released.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
