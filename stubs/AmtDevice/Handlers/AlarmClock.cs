// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file handles the alarm clock (data: Data/events.xml): AMT_AlarmClockService.AddAlarm
// creates an IPS_AlarmClockOccurrence from its alarm template; alarms are then read, changed
// and deleted as instances. At most 5 alarms, each with its own name.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AmtDevice.Handlers
{
    [Handlers]
    public static class AlarmClock
    {
        private const string Occurrence = "IPS_AlarmClockOccurrence";
        private const int MaxAlarms = 5;

        // PT_STATUS numbers (src/Intel/Manageability/ErrorCodes/PT_STATUS.cs).
        private const string MaxLimitReached = "23";
        private const string InvalidParameter = "36";
        private const string Duplicate = "2058";

        public static void Register(Registry r)
        {
            r.Method("AMT_AlarmClockService", "AddAlarm", AddAlarm);
        }

        /// <summary>
        /// AlarmTemplate: InstanceID, StartTime (cim:Datetime), optional Interval (cim:Interval),
        /// DeleteOnCompletion. Outputs ReturnValue and the new alarm's reference (AlarmClock).
        /// </summary>
        private static void AddAlarm(Context ctx)
        {
            List<XElement> template = ctx.Input.Properties.FirstOrDefault(p => p.Name == "AlarmTemplate")?.Value.Embedded ?? new List<XElement>();
            XElement name = template.FirstOrDefault(e => e.Name.LocalName == "InstanceID");
            XElement start = template.FirstOrDefault(e => e.Name.LocalName == "StartTime");
            XElement interval = template.FirstOrDefault(e => e.Name.LocalName == "Interval");
            XElement delete = template.FirstOrDefault(e => e.Name.LocalName == "DeleteOnCompletion");
            if (name == null || name.Value.Trim().Length == 0 || start == null || !start.HasElements)
            {
                ctx.Output["ReturnValue"] = InvalidParameter;
                return;
            }
            string id = name.Value.Trim();
            if (ctx.Model.OfClass(Occurrence).Any(a => a["InstanceID"] == id))
            {
                ctx.Output["ReturnValue"] = Duplicate;
                return;
            }
            if (ctx.Model.OfClass(Occurrence).Count() >= MaxAlarms)
            {
                ctx.Output["ReturnValue"] = MaxLimitReached;
                return;
            }
            Instance alarm = new Instance(Occurrence) { Keys = ctx.Model.KeysOf(Occurrence) };
            alarm["ElementName"] = id;
            alarm["InstanceID"] = id;
            alarm.Set("StartTime", Embedded(start));
            if (interval != null && interval.HasElements)
                alarm.Set("Interval", Embedded(interval));
            alarm["DeleteOnCompletion"] = delete?.Value.Trim() ?? "false";
            ctx.Model.Add(alarm);
            ctx.Output["ReturnValue"] = "0";
            ctx.Output.Set("AlarmClock", alarm.ToRef());
        }

        /// <summary>The value held by a template element: its child elements (e.g. cim:Datetime).</summary>
        private static Value Embedded(XElement e)
        {
            return new Value { Embedded = e.Elements().Select(c => new XElement(c)).ToList() };
        }
    }
}
