using System;

namespace Intel.Manageability.AlarmClock
{
    /// <summary>
    /// The alarm clock of Intel AMT: alarms that wake the platform. From Intel AMT 8.0 there are
    /// a default alarm and up to four named optional alarms; before 8.0 only the default alarm.
    /// Every method throws AlarmClockManageabilityException on failure.
    /// </summary>
    public interface IAlarmClock
    {
        /// <summary>
        /// Creates the alarms of the list, or updates those whose names already exist.
        /// </summary>
        void CreateOrUpdateAlarms(AlarmClockList alarmClocksList);

        /// <summary>
        /// Deletes the default alarm.
        /// </summary>
        void DeleteDefaultAlarm();

        /// <summary>
        /// Deletes the optional alarm with the given name.
        /// </summary>
        void DeleteOptionalAlarm(string alarmName);

        /// <summary>
        /// Deletes all alarms.
        /// </summary>
        void DeleteAllAlarms();

        /// <summary>
        /// Clears the alarm settings.
        /// </summary>
        void DisableAll();

        /// <summary>
        /// Returns all alarms with their settings.
        /// </summary>
        AlarmClockList GetAllAlarmsSettings();

        /// <summary>
        /// Returns how many alarms the platform supports.
        /// </summary>
        int GetNumberOfSupportedAlrams();

        /// <summary>
        /// Returns the next alarm time and its interval.
        /// </summary>
        AlarmClockSettings GetAlarmClockSettings();

        /// <summary>
        /// Sets a one-time alarm.
        /// </summary>
        void SetSingleAlarm(DateTime nextTime);

        /// <summary>
        /// Sets a recurring alarm.
        /// </summary>
        void SetRecurringAlarm(DateTime nextTime, AlarmInterval interval);

        /// <summary>
        /// Sets a recurring alarm. From Intel AMT 8.0 the interval is in TimeSpan text form (for
        /// example "1.02:30:00"); before 8.0 it is a duration such as "P1DT2H30M".
        /// </summary>
        void SetRecurringAlarm(DateTime nextTime, string interval);
    }
}
