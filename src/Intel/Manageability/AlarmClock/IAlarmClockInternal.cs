/*
 * Declares the device-side alarm operations: named alarms are listed, created, updated and deleted
 * as OptionalAlarm values, and the single, recurring and settings calls take the public
 * interface's parameters.
 */
using System;
using System.Collections.Generic;

namespace Intel.Manageability.AlarmClock
{
    /// <summary>
    /// Device side of the alarm clock. Every method throws AlarmClockManageabilityException on
    /// failure.
    /// </summary>
    internal interface IAlarmClockInternal
    {
        List<OptionalAlarm> GetAllAlarms();
        void CreateAlarm(OptionalAlarm alarm);
        void UpdateAlarm(OptionalAlarm alarm);
        /// <summary>
        /// An alarm is picked by its name alone, so AlarmName is what identifies it here.
        /// </summary>
        void DeleteAlarm(string alarmName);
        void DeleteAllAlarms();
        void SetSingleAlarm(DateTime nextTime);
        void SetRecurringAlarm(DateTime nextTime, string interval);
        void SetRecurringAlarm(DateTime nextTime, AlarmInterval interval);
        void ClearSettings();
        AlarmClockSettings GetAlarmClockSettings();
    }
}
