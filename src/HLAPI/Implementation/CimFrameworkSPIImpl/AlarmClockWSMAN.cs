/*
 * Manages an Intel AMT alarm clock over WS-Management in two models, chosen per call by comparing
 * the firmware's major.minor version with 8.0. Named alarms are IPS_AlarmClockOccurrence instances
 * keyed by InstanceID. They are listed by enumeration, created through the AddAlarm method of
 * AMT_AlarmClockService with an XML template, changed by Get then Put, and deleted by selector. On
 * older firmware, the single and recurring setters, ClearSettings and GetAlarmClockSettings write
 * or read the service's NextAMTAlarmTime and AMTAlarmClockInterval properties; on newer firmware
 * they work on the alarm named DefaultAlarm, or on every alarm for ClearSettings. Private helpers
 * convert DateTime and TimeSpan to and from the text the instances carry, and failures inside each
 * operation's try block are rethrown as AlarmClockManageabilityException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Impl;
using Intel.Management.Wsman;
using Intel.Manageability.Utils;
using Intel.Manageability.Exceptions;
using System.Xml;

namespace HLAPI.Implementation.CimFrameworkSPIImpl
{
    /// <summary>
    /// Takes its connection, version text and service reference from one AMTInstanceManager at
    /// construction, so an instance stays bound to that device.
    /// </summary>
    internal class AlarmClockWSMAN : IAlarmClockInternal
    {
        /// <summary>
        /// InstanceID that GetAlarmClockSettings picks from the enumerated alarms on newer
        /// firmware, and that DeleteAlarm names in its own not-found message.
        /// </summary>
        private const string DEFAULT_ALARM_NAME = "DefaultAlarm";
        /// <summary>
        /// DeleteAlarm treats a fault whose message ends with this text as a request for an
        /// InstanceID that has no instance, and reports NotExist instead of GeneralError.
        /// </summary>
        private const string NOT_EXIST_EXCEPTION = "No route can be determined to reach the destination role defined by the WSAddressing To.";
        private const string ALARM_CLOCK_SERVICE_SQL = "SELECT * FROM AMT_AlarmClockService WHERE Name='Intel(r) AMT Alarm Clock Service'";
        private const string ALARM_CLOCK_OCCURRENCE_SQL = "SELECT * FROM IPS_AlarmClockOccurrence WHERE InstanceID='{0}'";
        private const string ALARM_CLOCK_OCCURRENCE_NAME = "IPS_AlarmClockOccurrence";
        /// <summary>
        /// Versions comparing below this one use the service's NextAMTAlarmTime and
        /// AMTAlarmClockInterval properties; this version and later use alarm occurrence instances.
        /// </summary>
        private const string DEPRECATED_VERSION = "8.0";
        private const string AMT_AlarmClockService = "AMT_AlarmClockService";
        private IWsmanConnection connection;
        private AMTInstanceManager amt;
        /// <summary>
        /// major.minor text built in the constructor and compared with DEPRECATED_VERSION through
        /// Utils.CompareVersions on each legacy-style call.
        /// </summary>
        private string version;
        /// <summary>
        /// Built once in the constructor and used only by CreateAlarm for the AddAlarm method; the
        /// other service calls build a fresh reference.
        /// </summary>
        private IManagedReference alarmClockServiceRef;

        /// <summary>
        /// Enumerates every occurrence instance and maps each one to an OptionalAlarm. Any failure,
        /// including an InvalidInput from the parsers, is rethrown as GeneralError with the
        /// original as inner exception, so one malformed instance fails the whole list.
        /// </summary>
        public List<OptionalAlarm> GetAllAlarms()
        {
            List<OptionalAlarm> optionalAlarms = new List<OptionalAlarm>();
            try
            {
                var alarms = connection.NewReference(ALARM_CLOCK_OCCURRENCE_NAME).Enumerate();
                foreach (IWsmanItem item in alarms)
                {
                    OptionalAlarm alarm = new OptionalAlarm();
                    // Interval is absent for a non-recurring alarm; the alarm then keeps the
                    // Interval that OptionalAlarm starts with.
                    if (item.Object.GetProperty("Interval").IsNull == false)
                    {
                        alarm.Interval = ParseInterval(item.Object.GetProperty("Interval").Object.Text);
                    }
                    // StartTime is read as wall-clock fields only; seconds and any zone suffix are
                    // dropped, and the value is labelled UTC two lines below.
                    alarm.StartTime = ParseDateString(item.Object.GetProperty("StartTime").Object.Text);
                    // Only the exact text true maps to auto-delete; any other text, True included,
                    // gives NoDelete.
                    alarm.DeleteOption = item.Object.GetProperty("DeleteOnCompletion").ToString() == "true" ? DeleteOptions.AutoDeleteOnCompletion : DeleteOptions.NoDelete;
                    alarm.TimeZone = TimeZoneInfo.Utc;
                    string name = item.Object.GetProperty("InstanceID").ToString();
                    // Instances with a null or empty InstanceID are left out, because the name is
                    // the key that UpdateAlarm and DeleteAlarm select on.
                    if (!String.IsNullOrEmpty(name))
                    {
                        alarm.AlarmName = name;
                        optionalAlarms.Add(alarm);
                    }
                }
            }
            catch (Exception e)
            {
                throw new AlarmClockManageabilityException("Failed to get all alarms.", "GetAllAlarms", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, string.Empty, e);
            }
            return optionalAlarms;
        }

        /// <summary>
        /// Sends the alarm to AddAlarm on the cached service reference as an AlarmTemplate
        /// instance. The method input and template are built before the try, so errors there reach
        /// the caller unwrapped.
        /// </summary>
        public void CreateAlarm(OptionalAlarm alarm)
        {
            IManagedInstance input = alarmClockServiceRef.CreateMethodInput("AddAlarm");

            // BuildAlarmTemplate returns raw XML text, which NewInstance turns into the instance
            // placed in the method input.
            IManagedInstance inst = connection.NewInstance(BuildAlarmTemplate(alarm).ToString());
            input.SetProperty(null, inst);

            IManagedInstance retObj = null;
            try
            {
                retObj = alarmClockServiceRef.InvokeMethod(input);
            }
            catch (Exception e)
            {
                throw new AlarmClockManageabilityException("Failed to create alarm.", "CreateAlarm", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, "Ensure all AlarmClock properties are valid.", e);
            }

            uint retVal;
            // A ReturnValue of 0 is success. A nonzero numeric code is raised with that code
            // attached, while a value that does not parse as uint raises nothing.
            if (retObj.GetProperty("ReturnValue").ToString() != "0" && uint.TryParse(retObj.GetProperty("ReturnValue").ToString(), out retVal))
            {
                throw new AlarmClockManageabilityException("Failed to create alarm.", "CreateAlarm", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, "Ensure all AlarmClock properties are valid.", retVal);
            }
        }

        /// <summary>
        /// Reads the existing instance by InstanceID, overwrites StartTime, Interval and
        /// DeleteOnCompletion, and writes it back with Put; the name is the key and is not changed.
        /// A missing alarm surfaces from Get as a wrapped GeneralError.
        /// </summary>
        public void UpdateAlarm(OptionalAlarm alarm)
        {
            IManagedReference alarmRef = connection.NewReference(ALARM_CLOCK_OCCURRENCE_NAME);
            alarmRef.AddSelector("InstanceID", alarm.AlarmName);

            try
            {
                IManagedInstance alarmObj = alarmRef.Get();
                IManagedInstance datetime = connection.NewInstance("Datetime");
                datetime.Text = CreateDateTimeString(alarm.StartTime);
                alarmObj.SetProperty("StartTime", datetime);
                // A zero Interval means a single alarm, so any Interval already stored on the
                // instance is cleared.
                if (alarm.Interval.TotalMilliseconds != 0.0)
                {
                    IManagedInstance interval = connection.NewInstance("Interval");
                    interval.Text = CreateIntervalString(alarm.Interval);
                    alarmObj.SetProperty("Interval", interval);
                }
                else
                {
                    alarmObj.SetProperty("Interval", null);
                }
                // Sent as the text true or false, which is what GetAllAlarms compares against when
                // reading it back.
                alarmObj.SetProperty("DeleteOnCompletion", (alarm.DeleteOption == DeleteOptions.AutoDeleteOnCompletion) ? "true" : "false");
                alarmRef.Put(alarmObj);
            }
            catch (Exception e)
            {
                throw new AlarmClockManageabilityException("Failed to update alarm.", "UpdateAlarm", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, "Ensure StartTime and Interval properties are valid.", e);
            }
        }

        /// <summary>
        /// Deletes one occurrence by InstanceID. A fault ending with NOT_EXIST_EXCEPTION becomes
        /// NotExist without an inner exception; any other fault becomes GeneralError carrying it.
        /// </summary>
        public void DeleteAlarm(string alarmName)
        {
            IManagedReference alarmRef = connection.NewReference(ALARM_CLOCK_OCCURRENCE_NAME);
            alarmRef.AddSelector("InstanceID", alarmName);
            try
            {
                alarmRef.Delete();
            }
            catch (Exception e)
            {
                if (e.Message.EndsWith(NOT_EXIST_EXCEPTION))
                {
                    // DefaultAlarm gets its own wording, and both branches report the NotExist
                    // failure.
                    if (alarmName == DEFAULT_ALARM_NAME)
                    {
                        throw new AlarmClockManageabilityException(string.Format("Failed to delete DefaultAlarm, this alarm does not exist."), "DeleteAlarm", amt.WsManConnection.Address, AlarmClockFailure.NotExist);
                    }
                    throw new AlarmClockManageabilityException(string.Format("Failed to delete Optional Alarm Name {0}, this alarm does not exist.", alarmName), "DeleteAlarm", amt.WsManConnection.Address, AlarmClockFailure.NotExist);
                }
                throw new AlarmClockManageabilityException("Failed to delete alarm.", "DeleteAlarm", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Deletes occurrences one at a time in enumeration order. The first failed delete stops
        /// the loop, so alarms already deleted stay deleted and the rest remain.
        /// </summary>
        public void DeleteAllAlarms()
        {
            IWsmanEnumeration AllAlarms = connection.NewReference(ALARM_CLOCK_OCCURRENCE_NAME).Enumerate();
            try
            {
                foreach (IWsmanItem alarm in AllAlarms)
                {
                    string instanceID = alarm.Object.GetProperty("InstanceID").ToString();
                    // A fresh reference for each item keeps exactly one InstanceID selector on
                    // each Delete.
                    IManagedReference alarmRef = connection.NewReference(ALARM_CLOCK_OCCURRENCE_NAME);
                    alarmRef.AddSelector("InstanceID", instanceID);
                    alarmRef.Delete();
                }
            }
            catch (Exception e)
            {
                throw new AlarmClockManageabilityException("Failed to delete all alarms.", "DeleteAllAlarms", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Reads days, hours and minutes from text shaped P[nD][T[nH][nM]]; null or empty text
        /// gives a zero span. For P1DT2H30M, the remainder after P is 1DT2H30M and the part before
        /// T gives 1 day. Then 2H30M gives 2 hours and leaves 30M for 30 minutes, so the result is
        /// 1.02:30:00. Seconds, years and months are not read.
        /// </summary>
        private TimeSpan ParseInterval(string intervalString)
        {
            if (string.IsNullOrEmpty(intervalString))
            {
                return new TimeSpan();
            }

            int days = 0;
            int hours = 0;
            int minutes = 0;

            string remainString = intervalString;
            remainString = remainString.Split('P')[1];
            string target = remainString;

            // Without T the whole remainder is the date part, so P2D gives 2 days.
            if (target.Contains("T"))
            {
                target = remainString.Split('T')[0];
            }
            if (target.IndexOf("D") != -1 && !int.TryParse(target.Split('D')[0], out days))
            {
                throw new AlarmClockManageabilityException("Input intervalString is in an invalid format.", "ParseDateString", amt.WsManConnection.Address, AlarmClockFailure.InvalidInput);
            }

            // Hours and minutes are read only from the text after T, so an M before T is never
            // taken as minutes.
            if (intervalString.Contains("T"))
            {
                target = remainString.Split('T')[1];
                if (target.IndexOf("H") != -1)
                {
                    if (!int.TryParse(target.Split('H')[0], out hours))
                    {
                        throw new AlarmClockManageabilityException("Input intervalString is in an invalid format.", "ParseDateString", amt.WsManConnection.Address, AlarmClockFailure.InvalidInput);
                    }
                    // Cutting at H is needed because minutes are read as the text before M. On
                    // 2H30M without the cut that would be 2H30, which does not parse and throws.
                    target = target.Split('H')[1];
                }

                if (target.IndexOf("M") != -1 && !int.TryParse(target.Split('M')[0], out minutes))
                {
                    throw new AlarmClockManageabilityException("Input intervalString is in an invalid format.", "ParseDateString", amt.WsManConnection.Address, AlarmClockFailure.InvalidInput);
                }
            }

            return new TimeSpan(days, hours, minutes, 0);
        }

        /// <summary>
        /// Reads year, month, day, hour and minute from text shaped YYYY-MM-DDTHH:MM..., splitting
        /// at T, then at - and :. The result has an unspecified Kind and no zone conversion. A
        /// non-integer field throws InvalidInput, and an out-of-range field such as month 13 throws
        /// from the DateTime constructor.
        /// </summary>
        private DateTime ParseDateString(string dateTimeString)
        {
            string[] datePart = dateTimeString.Split('T')[0].Split('-');

            int year;
            if (!int.TryParse(datePart[0], out year))
            {
                throw new AlarmClockManageabilityException("Invalid format of the IntervalString input.", "ParseDateString", amt.WsManConnection.Address, AlarmClockFailure.InvalidInput);
            }

            int month;
            if (!int.TryParse(datePart[1], out month))
            {
                throw new AlarmClockManageabilityException("Invalid format of the IntervalString input.", "ParseDateString", amt.WsManConnection.Address, AlarmClockFailure.InvalidInput);
            }

            int day;
            if (!int.TryParse(datePart[2], out day))
            {
                throw new AlarmClockManageabilityException("Invalid format of the IntervalString input.", "ParseDateString", amt.WsManConnection.Address, AlarmClockFailure.InvalidInput);
            }

            // timePart[1] is the minute alone because seconds follow a further colon; in 14:07:00Z
            // it is 07.
            string[] timePart = dateTimeString.Split('T')[1].Split(':');

            int hour;
            if (!int.TryParse(timePart[0], out hour))
            {
                throw new AlarmClockManageabilityException("Invalid format of the IntervalString input.", "ParseDateString", amt.WsManConnection.Address, AlarmClockFailure.InvalidInput);
            }

            int minute;
            if (!int.TryParse(timePart[1], out minute))
            {
                throw new AlarmClockManageabilityException("Invalid format of the IntervalString input.", "ParseDateString", amt.WsManConnection.Address, AlarmClockFailure.InvalidInput);
            }

            return new DateTime(year, month, day, hour, minute, 0);
        }

        /// <summary>
        /// Builds the AlarmTemplate XML that AddAlarm takes, with the wrapper in the
        /// AMT_AlarmClockService namespace and each property in the IPS_AlarmClockOccurrence
        /// namespace. Interval is left out for a zero span, as UpdateAlarm does.
        /// </summary>
        private StringBuilder BuildAlarmTemplate(OptionalAlarm alarmClock)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<d:AlarmTemplate");
            builder.Append(" xmlns:d=\"http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AlarmClockService\"");
            builder.Append(" xmlns:s=\"http://intel.com/wbem/wscim/1/ips-schema/1/IPS_AlarmClockOccurrence\">");

            XmlDocument doc = new XmlDocument();
            // Setting InnerText on a scratch element and reading InnerXml escapes the name, so a
            // name containing & or < is written as an entity and cannot break the template.
            var element = doc.CreateElement("aaaa");
            element.InnerText = alarmClock.AlarmName;
            string alarmName = element.InnerXml;
            builder.Append("<s:InstanceID>" + alarmName + "</s:InstanceID>");

            // StartTime and Interval are built as typed instances whose Xml is appended inside the
            // property element.
            IManagedInstance datetime = connection.NewInstance("Datetime");
            datetime.Text = CreateDateTimeString(alarmClock.StartTime);
            builder.Append("<s:StartTime>");
            builder.Append(datetime.Xml);
            builder.Append("</s:StartTime>");

            if (alarmClock.Interval.TotalMilliseconds != 0.0)
            {
                IManagedInstance interval = connection.NewInstance("Interval");
                interval.Text = CreateIntervalString(alarmClock.Interval);
                builder.Append("<s:Interval>");
                builder.Append(interval.Xml);
                builder.Append("</s:Interval>");
            }

            builder.Append("<s:DeleteOnCompletion>");
            builder.Append((alarmClock.DeleteOption == DeleteOptions.AutoDeleteOnCompletion) ? "true" : "false");
            builder.Append("</s:DeleteOnCompletion>");
            builder.Append("</d:AlarmTemplate>");
            return builder;
        }

        /// <summary>
        /// Writes a span as P[nD]T[nH][nM]. Days are written when nonzero, hours and minutes only
        /// when positive, seconds never, and T always. 1 day, 2 hours, 30 minutes gives P1DT2H30M;
        /// a whole day gives P1DT; zero gives PT. ParseInterval reads each of these back to the
        /// same days, hours and minutes.
        /// </summary>
        private string CreateIntervalString(TimeSpan timeSpan)
        {
            string interval = "P";
            if (timeSpan.Days != 0) interval += (timeSpan.Days).ToString() + "D";
            interval += "T";
            if (timeSpan.Hours > 0) 
                interval += (timeSpan.Hours).ToString() + "H";
            if (timeSpan.Minutes > 0) 
                interval += (timeSpan.Minutes).ToString() + "M";
            return interval;
        }

        /// <summary>
        /// Writes the DateTime's own fields as YYYY-MM-DDTHH:MM:00Z. Month, day, hour and minute
        /// are padded to two digits, seconds are always 00, and Z is added whatever the Kind, with
        /// no conversion to UTC. Month 3, day 5, hour 7, minute 4 gives the tail -03-05T07:04:00Z.
        /// A DateTime's year, month and day are never 0, so all three are always written.
        /// </summary>
        private string CreateDateTimeString(DateTime dateTime)
        {
            string datetimeStr = "";
            if (dateTime.Year != 0) 
                datetimeStr += (dateTime.Year).ToString() + "-";
            if (dateTime.Month != 0)
            {
                if (dateTime.Month < 10) 
                    datetimeStr += "0" + (dateTime.Month).ToString() + "-";
                else 
                    datetimeStr += (dateTime.Month).ToString() + "-";
            }
            if (dateTime.Day != 0)
            {
                if (dateTime.Day < 10)
                    datetimeStr += "0" + (dateTime.Day).ToString();
                else
                    datetimeStr += (dateTime.Day).ToString();
            }
            datetimeStr += "T";
            if (dateTime.Hour < 10) 
                datetimeStr += "0" + (dateTime.Hour).ToString() + ":";
            else 
                datetimeStr += (dateTime.Hour).ToString() + ":";
            if (dateTime.Minute < 10) 
                datetimeStr += "0" + (dateTime.Minute).ToString() + ":";
            else 
                datetimeStr += (dateTime.Minute).ToString() + ":";
            datetimeStr += "00Z";
            return datetimeStr;
        }

        /// <summary>
        /// Captures the version text, connection and service reference once; later calls reuse
        /// them.
        /// </summary>
        public AlarmClockWSMAN(AMTInstanceManager amtInstanceManager)
        {
            version = amtInstanceManager.MajorVersion.ToString() +  "." + amtInstanceManager.MinorVersion.ToString();
            connection = amtInstanceManager.WsManConnection;
            amt = amtInstanceManager;
            alarmClockServiceRef = connection.NewReference(AMT_AlarmClockService);
        }

        /// <summary>
        /// Sets a non-recurring alarm at nextTime. Below 8.0 it writes NextAMTAlarmTime and sets
        /// AMTAlarmClockInterval to null on the service instance, then calls Put. From 8.0 it hands
        /// a DefaultAlarm with the UTC zone to amt.AlarmClock.CreateOrUpdateAlarms.
        /// </summary>
        public void SetSingleAlarm(DateTime nextTime)
        {
            try
            {
                if (Utils.CompareVersions(version, DEPRECATED_VERSION) < 0)
                {
                    IManagedReference alarmClockRef = connection.NewReference(AMT_AlarmClockService);
                    IManagedInstance alarmClockSrv = alarmClockRef.Get();
                    alarmClockSrv.SetProperty("NextAMTAlarmTime", CreateNextTimeInst(nextTime));
                    // The interval is cleared in the same Put that sets the time, so the alarm
                    // does not keep a recurrence from an earlier call.
                    alarmClockSrv.SetProperty("AMTAlarmClockInterval", null);
                    alarmClockRef.Put(alarmClockSrv);
                }
                else
                {
                    amt.AlarmClock.CreateOrUpdateAlarms(new AlarmClockList(new DefaultAlarm(nextTime, TimeZoneInfo.Utc)));
                }
            }
            catch (Exception ex)
            {
                throw new AlarmClockManageabilityException("Error: Failed to set single alarm, please ensure the time is valid.", "SetSingleAlarm", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// The interval text is read two ways. Below 8.0 it is written verbatim as the Interval
        /// value, in whatever form the caller gives. From 8.0 it goes through TimeSpan.Parse, which
        /// takes forms such as 1.02:30:00. A parse failure is wrapped like any other error.
        /// </summary>
        public void SetRecurringAlarm(DateTime nextTime, string interval)
        {
            IManagedReference alarmClockRef = connection.NewReference(AMT_AlarmClockService);

            try
            {
                if (Utils.CompareVersions(version, DEPRECATED_VERSION) < 0)
                {
                    IManagedInstance alarmClockSrv = alarmClockRef.Get();
                    alarmClockSrv.SetProperty("NextAMTAlarmTime", CreateNextTimeInst(nextTime));
                    alarmClockSrv.SetProperty("AMTAlarmClockInterval", CreateIntervalInst(interval));
                    alarmClockRef.Put(alarmClockSrv);
                }
                else
                {
                    amt.AlarmClock.CreateOrUpdateAlarms(new AlarmClockList(new DefaultAlarm(nextTime, TimeZoneInfo.Utc, TimeSpan.Parse(interval))));
                }
            }
            catch (Exception ex)
            {
                throw new AlarmClockManageabilityException("Error: Failed to set recurring alarm, please ensure the time and the interval are valid.", "SetRecurringAlarm", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Converts the AlarmInterval through the TimeSpan constructor, which carries overflow
        /// upward: 0 days, 0 hours and 90 minutes become 01:30:00, and below 8.0 that becomes the
        /// text PT1H30M.
        /// </summary>
        public void SetRecurringAlarm(DateTime nextTime, AlarmInterval interval)
        {
            IManagedReference alarmClockRef = connection.NewReference(AMT_AlarmClockService);

            try
            {
                if (Utils.CompareVersions(version, DEPRECATED_VERSION) < 0)
                {
                    IManagedInstance alarmClockSrv = alarmClockRef.Get();
                    var intervalString = CreateIntervalString(new TimeSpan(interval.Days, interval.Hours, interval.Minutes, 0));
                    alarmClockSrv.SetProperty("NextAMTAlarmTime", CreateNextTimeInst(nextTime));
                    alarmClockSrv.SetProperty("AMTAlarmClockInterval", CreateIntervalInst(intervalString));
                    alarmClockRef.Put(alarmClockSrv);
                }
                else
                {
                    amt.AlarmClock.CreateOrUpdateAlarms(new AlarmClockList(new DefaultAlarm(nextTime, TimeZoneInfo.Utc, new TimeSpan(interval.Days, interval.Hours, interval.Minutes, 0))));
                }
            }
            catch (Exception ex)
            {
                throw new AlarmClockManageabilityException("Error: Failed to set recurring alarm, please ensure the time and the interval are valid.", "SetRecurringAlarm", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Below 8.0 it removes both alarm properties from the service instance and calls Put; from
        /// 8.0 it deletes every occurrence instance, not only DefaultAlarm. The message repeats the
        /// inner message after Error:, and a DeleteAllAlarms failure arrives already wrapped once.
        /// </summary>
        public void ClearSettings()
        {
            IManagedReference alarmClockRef = connection.NewReference(AMT_AlarmClockService);

            try
            {
                if (Utils.CompareVersions(version, DEPRECATED_VERSION) < 0)
                {
                    IManagedInstance alarmClockSrv = alarmClockRef.Get();
                    alarmClockSrv.RemoveProperty("NextAMTAlarmTime");
                    alarmClockSrv.RemoveProperty("AMTAlarmClockInterval");
                    alarmClockRef.Put(alarmClockSrv);
                }
                else
                {
                    DeleteAllAlarms();
                }
            }
            catch (Exception ex)
            {
                throw new AlarmClockManageabilityException("Error: " + ex.Message, "ClearSettings", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue and a null interval when nothing is set. Below 8.0 the
        /// interval stays null when AMTAlarmClockInterval is absent; from 8.0 only the first alarm
        /// named DefaultAlarm is read.
        /// </summary>
        public AlarmClockSettings GetAlarmClockSettings()
        {
            AlarmInterval alarmInterval = null;
            DateTime nextTime = DateTime.MinValue;

            try
            {
                if (Utils.CompareVersions(version, DEPRECATED_VERSION) < 0)
                {
                    IManagedReference alarmClockRef = connection.NewReference(AMT_AlarmClockService);
                    var alarmClockSrv = alarmClockRef.Get();

                    IWsmanItem ts = alarmClockSrv.GetProperty("NextAMTAlarmTime");
                    if (!ts.IsNull)
                    {
                        // AdjustToUniversal keeps the 'Z' time in UTC instead of converting it
                        // to local time, as the caller labels it UTC.
                        nextTime = DateTime.Parse(ts.Object.Text, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                    }
                    IWsmanItem td = alarmClockSrv.GetProperty("AMTAlarmClockInterval");
                    // TimeSpan.MinValue is only a placeholder: it is replaced when the property
                    // exists and is otherwise unused.
                    TimeSpan timeSpan = TimeSpan.MinValue;
                    if (!td.IsNull)
                    {
                        // Going through ParseInterval brings back only days, hours and minutes,
                        // the same three fields AlarmInterval holds.
                        timeSpan = ParseInterval(td.Object.Text);
                        alarmInterval = new AlarmInterval(timeSpan.Days, timeSpan.Hours, timeSpan.Minutes);
                    }
                }
                else
                {
                    // Only the DefaultAlarm alarm, which the setters write, is reported. Its
                    // interval becomes 0/0/0, not null, when it does not recur.
                    var alarmList = GetAllAlarms().FindAll(a => a.AlarmName == DEFAULT_ALARM_NAME);
                    if (alarmList.Count > 0)
                    {
                        nextTime = alarmList[0].StartTime;
                        alarmInterval = new AlarmInterval(alarmList[0].Interval.Days, alarmList[0].Interval.Hours, alarmList[0].Interval.Minutes);
                    }
                }
            }
            catch (Exception e)
            {
                throw new AlarmClockManageabilityException(e.Message, "GetAlarmClockSettings", amt.WsManConnection.Address, AlarmClockFailure.GeneralError, string.Empty, e);
            }

            return new AlarmClockSettings(nextTime, alarmInterval);
        }

        /// <summary>
        /// Wraps CreateDateTimeString's text in a Datetime instance so it can be set as a service
        /// property.
        /// </summary>
        private IManagedInstance CreateNextTimeInst(DateTime nextTime)
        {
            IManagedInstance datetime = connection.NewInstance("Datetime");
            datetime.Text = CreateDateTimeString(nextTime);
            return datetime;
        }

        /// <summary>
        /// Wraps the given text, unchanged, in an Interval instance.
        /// </summary>
        private IManagedInstance CreateIntervalInst(string interval)
        {
            IManagedInstance inst = connection.NewInstance("Interval");
            inst.Text = interval;
            return inst;
        }
    }
}
