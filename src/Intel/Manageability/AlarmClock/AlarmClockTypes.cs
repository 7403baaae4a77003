using System;
using System.Collections.Generic;

namespace Intel.Manageability.AlarmClock
{
    /// <summary>
    /// What happens to a one-time alarm after it fires.
    /// </summary>
    public enum DeleteOptions
    {
        /// <summary>
        /// The alarm is kept.
        /// </summary>
        NoDelete,

        /// <summary>
        /// The alarm is deleted.
        /// </summary>
        AutoDeleteOnCompletion
    }

    /// <summary>
    /// A set of alarms: at most one default alarm and any optional alarms.
    /// </summary>
    public class AlarmClockList
    {
        /// <summary>
        /// An empty list
        /// </summary>
        public AlarmClockList()
        {
            OptionalAlarms = new List<OptionalAlarm>();
        }

        /// <summary>
        /// A list with a default alarm only
        /// </summary>
        public AlarmClockList(DefaultAlarm defaultAlarm)
        {
            DefaultAlarm = defaultAlarm;
            OptionalAlarms = new List<OptionalAlarm>();
        }

        /// <summary>
        /// A list with optional alarms only
        /// </summary>
        public AlarmClockList(List<OptionalAlarm> optionalAlarms)
        {
            OptionalAlarms = optionalAlarms;
        }

        /// <summary>
        /// A list with a default alarm and optional alarms
        /// </summary>
        public AlarmClockList(DefaultAlarm defaultAlarm, List<OptionalAlarm> optionalAlarms)
        {
            DefaultAlarm = defaultAlarm;
            OptionalAlarms = optionalAlarms;
        }

        /// <summary>
        /// The default alarm; null when there is none
        /// </summary>
        public DefaultAlarm? DefaultAlarm { get; set; }

        /// <summary>
        /// The optional (named) alarms
        /// </summary>
        public List<OptionalAlarm> OptionalAlarms { get; set; }
    }

    /// <summary>
    /// The default alarm. A zero Interval makes it a one-time alarm.
    /// </summary>
    public struct DefaultAlarm
    {
        /// <summary>
        /// A recurring default alarm
        /// </summary>
        public DefaultAlarm(DateTime startTime, TimeZoneInfo timeZone, TimeSpan interval)
            : this()
        {
            StartTime = startTime;
            TimeZone = timeZone;
            Interval = interval;
        }

        /// <summary>
        /// A one-time default alarm
        /// </summary>
        public DefaultAlarm(DateTime startTime, TimeZoneInfo timeZone)
            : this(startTime, timeZone, TimeSpan.Zero)
        {
        }

        /// <summary>
        /// When the alarm fires first, in TimeZone
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// The time zone of StartTime
        /// </summary>
        public TimeZoneInfo TimeZone { get; set; }

        /// <summary>
        /// Time between alarms; zero for a one-time alarm
        /// </summary>
        public TimeSpan Interval { get; set; }
    }

    /// <summary>
    /// A named alarm (Intel AMT 8.0 and later). A zero Interval makes it a one-time alarm.
    /// Two alarms are equal when all their values are equal.
    /// </summary>
    public struct OptionalAlarm
    {
        /// <summary>
        /// A recurring alarm
        /// </summary>
        public OptionalAlarm(string alarmName, DateTime startTime, TimeZoneInfo timeZone, TimeSpan interval)
            : this()
        {
            AlarmName = alarmName;
            StartTime = startTime;
            TimeZone = timeZone;
            Interval = interval;
            DeleteOption = DeleteOptions.NoDelete;
        }

        /// <summary>
        /// A one-time alarm
        /// </summary>
        public OptionalAlarm(string alarmName, DateTime startTime, TimeZoneInfo timeZone, DeleteOptions deleteOption)
            : this()
        {
            AlarmName = alarmName;
            StartTime = startTime;
            TimeZone = timeZone;
            Interval = TimeSpan.Zero;
            DeleteOption = deleteOption;
        }

        /// <summary>
        /// Name of the alarm
        /// </summary>
        public string AlarmName { get; set; }

        /// <summary>
        /// When the alarm fires first, in TimeZone
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// The time zone of StartTime
        /// </summary>
        public TimeZoneInfo TimeZone { get; set; }

        /// <summary>
        /// Time between alarms; zero for a one-time alarm
        /// </summary>
        public TimeSpan Interval { get; set; }

        /// <summary>
        /// What happens to a one-time alarm after it fires
        /// </summary>
        public DeleteOptions DeleteOption { get; set; }
    }

    /// <summary>
    /// Time between recurring alarms
    /// </summary>
    public class AlarmInterval
    {
        /// <summary>
        /// An interval of days, hours and minutes
        /// </summary>
        public AlarmInterval(int days, int hours, int minutes)
        {
            Days = days;
            Hours = hours;
            Minutes = minutes;
        }

        /// <summary>
        /// Days
        /// </summary>
        public int Days { get; private set; }

        /// <summary>
        /// Hours
        /// </summary>
        public int Hours { get; private set; }

        /// <summary>
        /// Minutes
        /// </summary>
        public int Minutes { get; private set; }
    }

    /// <summary>
    /// The next alarm time and its interval
    /// </summary>
    public class AlarmClockSettings
    {
        /// <summary>
        /// Settings with the next alarm time and its interval (null for a one-time alarm)
        /// </summary>
        public AlarmClockSettings(DateTime nextAlarmTime, AlarmInterval alarmInterval)
        {
            NextAlarmTime = nextAlarmTime;
            AlarmInterval = alarmInterval;
        }

        /// <summary>
        /// The next alarm time; DateTime.MinValue when no alarm is set
        /// </summary>
        public DateTime NextAlarmTime { get; private set; }

        /// <summary>
        /// Time between alarms; may be null
        /// </summary>
        public AlarmInterval AlarmInterval { get; private set; }
    }
}
