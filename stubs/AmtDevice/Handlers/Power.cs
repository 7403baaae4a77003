// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// Power area handlers: host power state changes, the boot service (next boot configuration,
// Remote Platform Erase state), power schemes, the audit log and the event log. Their instances
// are in Data/power.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AmtDevice.Handlers
{
    [Handlers]
    public static class Power
    {
        /// <summary>The most audit records one ReadRecords call returns (small, so that a reader has to page).</summary>
        private const int AuditPage = 2;

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>The states a request may ask for in each power state: on allows power cycle, off and reset; off allows on.</summary>
        private static readonly Dictionary<string, string[]> Available = new Dictionary<string, string[]>
        {
            { "2", new[] { "5", "8", "10" } },
            { "8", new[] { "2" } }
        };

        public static void Register(Registry r)
        {
            r.Method("CIM_PowerManagementService", "RequestPowerStateChange", RequestPowerStateChange);
            r.Method("CIM_BootService", "RequestStateChange", RequestStateChange);
            r.Method("CIM_BootService", "SetBootConfigRole", SetBootConfigRole);
            r.Method("AMT_SystemPowerScheme", "SetPowerScheme", SetPowerScheme);
            r.Method("AMT_AuditLog", "ReadRecords", ReadRecords);
            r.Method("AMT_MessageLog", "GetRecords", GetRecords);
        }

        /// <summary>
        /// PowerState 2 (on), 5 (power cycle), 8 (off) or 10 (reset) for the association of the
        /// ManagedElement: 5 when no association has that element, 2 when the state is not among its
        /// AvailableRequestedPowerStates; else the host ends off for 8 and on for the others, and
        /// the available states follow.
        /// </summary>
        private static void RequestPowerStateChange(Context ctx)
        {
            Ref element = ctx.Input.RefOf("ManagedElement");
            Instance association = element == null ? null : ctx.Model.OfClass("CIM_AssociatedPowerManagementService")
                .FirstOrDefault(a => ctx.Model.RefMatches(a.RefOf("UserOfService"), element));
            string requested = ctx.Input["PowerState"];
            if (association == null)
            {
                ctx.Output["ReturnValue"] = "5";
                return;
            }
            if (!association.Values("AvailableRequestedPowerStates").Any(v => v.Text == requested))
            {
                ctx.Output["ReturnValue"] = "2";
                return;
            }
            string state = requested == "8" ? "8" : "2";
            association["PowerState"] = state;
            association.Set("AvailableRequestedPowerStates", Available[state].Select(s => (Value)s).ToArray());
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// RequestedState 32768 (disabled) to 32771 (enabled) becomes the boot service's
        /// EnabledState; any other value returns 5.
        /// </summary>
        private static void RequestStateChange(Context ctx)
        {
            int requested;
            if (!int.TryParse(ctx.Input["RequestedState"], out requested) || requested < 32768 || requested > 32771)
            {
                ctx.Output["ReturnValue"] = "5";
                return;
            }
            ctx.Target["EnabledState"] = requested.ToString();
            ctx.Target["RequestedState"] = requested.ToString();
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// Role 1 makes the BootConfigSetting the one of the next boot (IsNext 1 on its
        /// association); an unknown setting or another role returns 5. The audit log gains a
        /// SetBootOptions record by the caller, described as "ME Unconfigure option set" when the
        /// boot settings ask for platform erase or configuration data reset.
        /// </summary>
        private static void SetBootConfigRole(Context ctx)
        {
            Ref setting = ctx.Input.RefOf("BootConfigSetting");
            Instance association = setting == null ? null : ctx.Model.OfClass("CIM_ElementSettingData")
                .FirstOrDefault(a => a.RefOf("SettingData") != null && ctx.Model.RefMatches(a.RefOf("SettingData"), setting));
            if (association == null || ctx.Input["Role"] != "1")
            {
                ctx.Output["ReturnValue"] = "5";
                return;
            }
            association["IsNext"] = "1";

            Instance boot = ctx.Model.Find("AMT_BootSettingData", null);
            bool unconfigure = boot != null && (boot["PlatformErase"] == "true" || boot["ConfigurationDataReset"] == "true");
            Instance record = new Instance("StandIn_AuditRecord");
            record["EventName"] = "SetBootOptions";
            record["EventTrigger"] = "0";
            record["UserNameOrSID"] = ctx.User;
            record["Domain"] = "";
            record["TimeStamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            record["HostName"] = "";
            record["DataKey"] = "BootOptionsDescription";
            record["DataName"] = unconfigure ? "ME Unconfigure option set" : "Boot options set";
            record["DataValue"] = unconfigure ? "01" : "00";
            ctx.Model.Add(record);
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>The addressed scheme becomes the current one (IsCurrent 1; the other schemes 2).</summary>
        private static void SetPowerScheme(Context ctx)
        {
            foreach (Instance association in ctx.Model.OfClass("CIM_ElementSettingData").Where(a => a.RefOf("SettingData")?.Class == "AMT_SystemPowerScheme"))
            {
                association["IsCurrent"] = ctx.Model.Find(association.RefOf("SettingData")) == ctx.Target ? "1" : "2";
            }
            ctx.Output["ReturnValue"] = "0";
        }

        /// <summary>
        /// From the 1-based StartIndex, at most AuditPage records, each base64 in EventRecords, with
        /// TotalRecordCount and RecordsReturned. A record is laid out as AccessMonitorWSMAN reads it.
        /// </summary>
        private static void ReadRecords(Context ctx)
        {
            List<Instance> records = ctx.Model.OfClass("StandIn_AuditRecord").ToList();
            List<Instance> page = records.Skip(int.Parse(ctx.Input["StartIndex"]) - 1).Take(AuditPage).ToList();
            ctx.Output["ReturnValue"] = "0";
            ctx.Output["TotalRecordCount"] = records.Count.ToString();
            ctx.Output["RecordsReturned"] = page.Count.ToString();
            foreach (Instance record in page)
            {
                ctx.Output.Add("EventRecords", Convert.ToBase64String(EncodeAuditRecord(record)));
            }
        }

        /// <summary>
        /// From the 1-based IterationIdentifier, at most MaxReadRecords event records, each base64 in
        /// RecordArray (21 bytes), with the next IterationIdentifier and NoMoreRecords. An identifier
        /// below 1 returns 2.
        /// </summary>
        private static void GetRecords(Context ctx)
        {
            List<Instance> records = ctx.Model.OfClass("StandIn_EventRecord").ToList();
            int start = int.Parse(ctx.Input["IterationIdentifier"]);
            if (start < 1)
            {
                ctx.Output["ReturnValue"] = "2";
                return;
            }
            List<Instance> page = records.Skip(start - 1).Take(int.Parse(ctx.Input["MaxReadRecords"])).ToList();
            ctx.Output["ReturnValue"] = "0";
            ctx.Output["IterationIdentifier"] = (start + page.Count).ToString();
            ctx.Output["NoMoreRecords"] = start - 1 + page.Count >= records.Count ? "true" : "false";
            foreach (Instance record in page)
            {
                ctx.Output.Add("RecordArray", Convert.ToBase64String(EncodeEventRecord(record)));
            }
        }

        /// <summary>
        /// Little-endian; a string is a 2-byte length and its UTF-8 bytes: EventName, EventTrigger
        /// (1 byte), UserNameOrSID, Domain, TimeStamp (4 bytes, seconds since 1970), HostName, the
        /// number of extended data entries (1 byte), then per entry key, value name and value bytes
        /// (2-byte length and the bytes).
        /// </summary>
        private static byte[] EncodeAuditRecord(Instance record)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                WriteString(writer, record["EventName"]);
                writer.Write(byte.Parse(record["EventTrigger"]));
                WriteString(writer, record["UserNameOrSID"]);
                WriteString(writer, record["Domain"]);
                writer.Write(Seconds(record["TimeStamp"]));
                WriteString(writer, record["HostName"]);
                List<Value> keys = record.Values("DataKey");
                List<Value> names = record.Values("DataName");
                List<Value> values = record.Values("DataValue");
                writer.Write((byte)keys.Count);
                for (int i = 0; i < keys.Count; i++)
                {
                    WriteString(writer, keys[i].Text);
                    WriteString(writer, names[i].Text);
                    byte[] bytes = Hex(values[i].Text);
                    writer.Write((ushort)bytes.Length);
                    writer.Write(bytes);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// TimeStamp (4 bytes, seconds since 1970), DeviceAddress, SensorType, EventType, EventOffset,
        /// EventSourceType, EventSeverity, SensorNumber, Entity, EntityInstance (1 byte each), EventData (8 bytes).
        /// </summary>
        private static byte[] EncodeEventRecord(Instance record)
        {
            List<byte> bytes = new List<byte>(BitConverter.GetBytes(Seconds(record["TimeStamp"])));
            foreach (string field in new[] { "DeviceAddress", "SensorType", "EventType", "EventOffset", "EventSourceType", "EventSeverity", "SensorNumber", "Entity", "EntityInstance" })
            {
                bytes.Add(byte.Parse(record[field]));
            }
            bytes.AddRange(Hex(record["EventData"]));
            return bytes.ToArray();
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        private static uint Seconds(string time)
        {
            return (uint)(DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) - Epoch).TotalSeconds;
        }

        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
