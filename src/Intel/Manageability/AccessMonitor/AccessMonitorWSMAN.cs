using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;

namespace Intel.Manageability.AccessMonitor
{
    /// <summary>
    /// Reads the audit log through AMT_AuditLog.ReadRecords. Every failure is rethrown as
    /// AccessMonitorManageabilityException (GeneralError) with the source "ReadLog".
    /// </summary>
    internal class AccessMonitorWSMAN : CimFrameworkBase, IAccessMonitorInternal
    {
        private string machineAddress;

        public AccessMonitorWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.Client = amtInstanceManager.WsManClient;
            this.Connection = amtInstanceManager.WsManConnection;
            this.machineAddress = amtInstanceManager.ConnectionInfoEX.Host;
        }

        /// <summary>
        /// ReadRecords takes a 1-based StartIndex and returns TotalRecordCount and EventRecords
        /// (one base64 record each); it is called again from the next index until every record
        /// was read or a call returns none.
        /// </summary>
        public List<AuditRecord> ReadLog(out Guid iterator, out string reference)
        {
            try
            {
                List<AuditRecord> records = new List<AuditRecord>();
                IManagedReference auditLogReference = Connection.NewReference("AMT_AuditLog");
                uint startIndex = 1;
                uint totalRecords;
                int returned;
                do
                {
                    IManagedInstance input = auditLogReference.CreateMethodInput("ReadRecords");
                    input.SetProperty("StartIndex", startIndex.ToString());
                    IManagedInstance output = auditLogReference.InvokeMethod(input);
                    string returnValue = output.GetProperty("ReturnValue").ToString();
                    if (returnValue != "0")
                    {
                        throw new ManageabilityException("ReadRecords returned " + returnValue);
                    }
                    totalRecords = uint.Parse(output.GetProperty("TotalRecordCount").ToString());
                    IWsmanItem eventRecords = output.GetProperty("EventRecords");
                    returned = eventRecords.Count;
                    for (int i = 0; i < returned; i++)
                    {
                        records.Add(DecodeRecord(Convert.FromBase64String(eventRecords.Item(i).ToString())));
                    }
                    startIndex += (uint)returned;
                }
                while (returned > 0 && startIndex <= totalRecords);

                iterator = Guid.Empty;
                reference = auditLogReference.ResourceUri;
                return records;
            }
            catch (Exception e)
            {
                throw new AccessMonitorManageabilityException("Failed to read the audit log", "ReadLog", machineAddress, AccessMonitorFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// One record, little-endian; a string is a 2-byte length and that many UTF-8 bytes:
        /// EventName, EventTrigger (1 byte), UserNameOrSID, Domain, TimeStamp (4 bytes, seconds
        /// since 1970-01-01 UTC), HostName (an IP address, empty for none), then the number of
        /// extended data entries (1 byte) and per entry its key, its value name and its value
        /// bytes (2-byte length and the bytes).
        /// </summary>
        private static AuditRecord DecodeRecord(byte[] data)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                AuditRecord record = new AuditRecord();
                record.EventName = ReadString(reader);
                record.EventTrigger = (EventTrigger)reader.ReadByte();
                record.UserNameOrSID = ReadString(reader);
                record.Domain = ReadString(reader);
                record.TimeStamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(reader.ReadUInt32());
                string hostName = ReadString(reader);
                record.HostName = hostName.Length == 0 ? null : IPAddress.Parse(hostName);
                int count = reader.ReadByte();
                record.ExtendedData = new Dictionary<string, ExtendedData>();
                for (int i = 0; i < count; i++)
                {
                    string key = ReadString(reader);
                    string valueName = ReadString(reader);
                    byte[] valueBytes = reader.ReadBytes(reader.ReadUInt16());
                    record.ExtendedData[key] = new ExtendedData(valueBytes, valueName);
                }
                return record;
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
        }
    }
}
