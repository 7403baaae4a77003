/*
 * Reads raw event log records by calling AMT_MessageLog.GetRecords and returns each record as the
 * text the device sent. Decoding is left to the caller, and EventLogManager decodes the text as
 * base64. A failed call and a non-zero or non-numeric ReturnValue both end in
 * EventLogManageabilityException.
 */
using System;
using System.Collections.Generic;
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;

namespace Intel.Manageability.Events
{
    /// <summary>
    /// Reads the event log through AMT_MessageLog.GetRecords. Each error is rethrown as
    /// EventLogManageabilityException.
    /// </summary>
    internal class EventLogWSMAN : CimFrameworkBase, IEventLogInternal
    {
        private string machineAddress;

        public EventLogWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.Client = amtInstanceManager.WsManClient;
            this.Connection = amtInstanceManager.WsManConnection;
            this.machineAddress = amtInstanceManager.WsManConnection.Address;
        }

        /// <summary>
        /// identifier is sent as IterationIdentifier, the position where reading starts;
        /// EventLogManager passes its startIndex here.
        /// </summary>
        public List<string> GetRecords(uint identifier, uint numOfRecords)
        {
            List<string> records = new List<string>();
            IManagedInstance outParams;
            try
            {
                IManagedReference messageLogReference = this.Connection.NewReference("AMT_MessageLog");
                IManagedInstance input = messageLogReference.CreateMethodInput("GetRecords");
                input.SetProperty("IterationIdentifier", identifier.ToString());
                input.SetProperty("MaxReadRecords", numOfRecords.ToString());
                outParams = messageLogReference.InvokeMethod(input);
            }
            catch (Exception ex)
            {
                throw new EventLogManageabilityException("Failed to get the event log records, " + ex.Message, "GetRecords", machineAddress, EventLogFailures.GeneralError, string.Empty, ex);
            }

            uint returnValue;
            // If ReturnValue is not numeric, TryParse leaves returnValue at 0, so the exception
            // then carries status 0.
            if (!uint.TryParse(outParams.GetProperty("ReturnValue").ToString(), out returnValue) || returnValue != 0)
            {
                throw new EventLogManageabilityException("Failed to get the event log records", "GetRecords", machineAddress, EventLogFailures.GeneralError, string.Empty, returnValue);
            }

            IWsmanItem recordArray = outParams.GetProperty("RecordArray");
            // A null RecordArray gives an empty list, not an error.
            if (!recordArray.IsNull)
            {
                // Items are added in array order, one record each.
                for (int i = 0; i < recordArray.Count; i++)
                {
                    records.Add(recordArray.Item(i).ToString());
                }
            }
            return records;
        }
    }
}
