/*
 * Implements the alarm clock interface for one Intel AMT machine. It checks each request, converts
 * it to UTC and forwards it to an AlarmClockWSMAN backend, with behaviour split on the AMT major
 * version. Before version 8 the machine holds a single alarm, written through single, recurring or
 * clear-settings calls. From version 8 it holds up to MAX_ALARMS named alarms, and the default
 * alarm is stored among them under the reserved name DefaultAlarm. CreateOrUpdateAlarms runs the
 * input checks, then ConvertToUTC, then ValidateDates against the AMT network clock, then either
 * SetDefaultAlarm or SetMultipleAlarms. Backend errors are rethrown as
 * AlarmClockManageabilityException carrying this manager's method name and the machine host or
 * address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Utils;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using HLAPI.Implementation.CimFrameworkSPIImpl;

namespace HLAPI.Implementation.InternalSPI {
    internal class AlarmClockManager : IAlarmClock {
        /// <summary>
        /// Alarm capacity used for AMT 8 and later. It includes the default alarm, since
        /// SetMultipleAlarms stores the default alarm as an ordinary named alarm.
        /// </summary>
        private const int MAX_ALARMS = 5;
        /// <summary>
        /// Reserved name under which the default alarm is stored on AMT 8 and later. Optional
        /// alarms may not use it, and GetAllAlarmsSettings splits the alarm with this name back out
        /// as DefaultAlarm.
        /// </summary>
        private const string DEFAULT_ALARM_NAME = "DefaultAlarm";

        /// <summary>
        /// Backend that issues the actual alarm calls; every public method here delegates to it
        /// after its own checks.
        /// </summary>
        private IAlarmClockInternal alarmClockImpl;
        /// <summary>
        /// Major AMT version cached at construction; every version branch reads this copy except
        /// GetNumberOfSupportedAlrams.
        /// </summary>
        private readonly int amtVersion;
        /// <summary>
        /// Major and minor version joined with a dot, for example 8 and 1 give "8.1".
        /// </summary>
        private string version;
        /// <summary>
        /// Host of the WS-Management connection, passed as the exception origin by the alarm list
        /// methods; the Set, DisableAll and GetAlarmClockSettings methods pass the connection
        /// address instead.
        /// </summary>
        private readonly string machineOrigin;
        private AMTInstanceManager amt;

        /// <summary>
        /// Reads the host and the version numbers once, so later changes on the instance are not
        /// picked up here.
        /// </summary>
        internal AlarmClockManager(AMTInstanceManager amtInstanceManager) {
            alarmClockImpl = new AlarmClockWSMAN(amtInstanceManager);
            amtVersion = amtInstanceManager.MajorVersion;
            machineOrigin = amtInstanceManager.WsManClient.Connection.Host;
            amt = amtInstanceManager;
            version = amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString();
        }

        /// <summary>
        /// <para>Creates or updates multiple alarms. If the AlarmName property of an optional alarm matches an optional alarm that already exists, it will be updated;
        /// If the AlarmName property of an optional alarm doesn't match any optional alarm on the system, a new optional alarm will be created.</para>
        /// </summary>
        /// <param name="alarmClocksList">Contains all alarms that will be created or updated on the target machine.
        /// This instance must contain at least 1 instance of DefaultAlarm where its start time is not passed and none of its properties are null.
        /// Cannot contain more than 4 instances of OptionalAlarm</param> 

        public void CreateOrUpdateAlarms(AlarmClockList alarmClocksList) {
            //Step 1: input validation
            if (alarmClocksList == null) {
                // A null list is rejected before any version check, because every check below
                // dereferences it.
                throw new AlarmClockManageabilityException("AlarmClocksList instance cannot be empty or null.", "CreateOrUpdateAlarms", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.InvalidInput, string.Empty);
            }

            // Before AMT 8 only the default alarm exists, so a list without one has nothing that
            // could be written.
            if(amtVersion < 8) {
                if(!alarmClocksList.DefaultAlarm.HasValue) {
                    throw new AlarmClockManageabilityException("The CreateOrUpdateAlarms function was performed on an Intel AMT version earlier than 8.0 without declaring DefaultAlarm.", "CreateOrUpdateAlarms", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.InvalidInput, "In Intel AMT versions before 8.0 Release there is only the Default Alarm, so when working with such inatances of Intel AMT version, you must declare the Default Alarm");
                    }
            }
            
            // Every optional alarm is checked for the reserved name and for duplicate names before
            // anything is converted or sent, so a rejected list leaves the machine untouched.
            foreach(OptionalAlarm optionalAlarm in alarmClocksList.OptionalAlarms) {
                if(optionalAlarm.AlarmName == DEFAULT_ALARM_NAME) {
                    throw new AlarmClockManageabilityException(string.Format("The AlarmName property of OptionalAlarm cannot be '{0}'", DEFAULT_ALARM_NAME), "CreateOrUpdateAlarms", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.InvalidInput, string.Empty);
                }

                // Counts all alarms sharing this name; two alarms both named "Backup" give a count
                // of 2 and throw while the first of them is checked.
                if (alarmClocksList.OptionalAlarms.FindAll(alarm => alarm.AlarmName == optionalAlarm.AlarmName).Count > 1) {
                    throw new AlarmClockManageabilityException("Cannot define multiple alarms with same value of AlarmName.", "CreateOrUpdateAlarms", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.InvalidInput, string.Empty);
                }
            }

            // Conversion runs before validation so start times are compared with the AMT clock in
            // UTC. Failures from either step are rethrown with this method as source, keeping
            // their message, failure and tip.
            try {
                
                //Convert all times to Utc time
                alarmClocksList = ConvertToUTC(alarmClocksList);

                // Queries the AMT network time, so this step needs a reachable machine even when
                // the input is otherwise valid.
                ValidateDates(alarmClocksList);
            }
            catch(AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException(e.Message, "CreateOrUpdateAlarms", machineOrigin, e.Failure, e.Tip, e.InnerException);
            }

            //Step 2:Create DefaultAlarm or update settings
            if(amtVersion < 8) {
                // On AMT before 8 only DefaultAlarm is written; optional alarms in the list are
                // not sent, and the method returns right after.
                try {
                    SetDefaultAlarm(alarmClocksList.DefaultAlarm.Value);
                }
                catch(AlarmClockManageabilityException e) {
                    throw new AlarmClockManageabilityException("Failed to create or update Default Alarm.", "CreateOrUpdateAlarms", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
                }
                
                return;
            }

            //Step 3: Create OptionalAlarm(s) or update OptionalAlarm(s)
            try {
                // From AMT 8 the default alarm, if present, is written together with the optional
                // alarms as named entries.
                SetMultipleAlarms(alarmClocksList);
            }
            catch(AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException("Failed to create or update multiple alarms.", "CreateOrUpdateAlarms", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
        }

        /// <summary>
        /// Deletes the default alarm on the target machine
        /// </summary>
        public void DeleteDefaultAlarm() {
            // Before AMT 8, deleting the default alarm clears all alarm settings; from 8, it
            // deletes only the alarm with the reserved name.
            if (amtVersion < 8) {
                try {
                    alarmClockImpl.ClearSettings();
                }
                catch (ManageabilityException e) {
                    throw new AlarmClockManageabilityException("Failed to delete DefaultAlarm.", "DeleteAlarm", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.GeneralError, string.Empty, e);
                }
            }
            else {
                try {
                    alarmClockImpl.DeleteAlarm(DEFAULT_ALARM_NAME);
                }
                catch(AlarmClockManageabilityException e) {
                    throw new AlarmClockManageabilityException("Failed to delete DefaultAlarm.", "DeleteAlarm", machineOrigin, e.Failure, string.Empty, e.PT_STATUS, e);
                }
            }
        }

        /// <summary>
        /// Returns an instance of AlarmClockList which contains all alarms on target machine, and within each alarm its current setting.
        /// </summary>
        /// <returns>All alarms on target machine along with its settings.</returns>
        public AlarmClockList GetAllAlarmsSettings() {
            List<OptionalAlarm> alarmClocksList = new List<OptionalAlarm>();
            // Machines before AMT 8 are read through their single alarm settings instead of the
            // named-alarm list.
            if(amtVersion < 8) {
                return GetBasicAlarmSettings();
            }

            try {
                alarmClocksList.AddRange(alarmClockImpl.GetAllAlarms());
            }
            catch (AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException("Failed to get all alarm settings.", "GetAllAlarmsSettings", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }

            // The reserved-name entry, if found, is removed from the optional list and returned as
            // DefaultAlarm with a UTC time zone, so callers never see it as an optional alarm.
            int index = alarmClocksList.FindIndex(a => a.AlarmName == DEFAULT_ALARM_NAME);
            if(index != -1) {
                DefaultAlarm defaultAlarm = new DefaultAlarm(alarmClocksList[index].StartTime, TimeZoneInfo.Utc, alarmClocksList[index].Interval);
                alarmClocksList.RemoveAt(index);
                return new AlarmClockList(defaultAlarm, alarmClocksList);
            }

            // With no reserved-name entry on the machine, the result holds only optional alarms.
            return new AlarmClockList(alarmClocksList);
        }

        /// <summary>
        /// Gets the maximal number of alarms supported by target machine.
        /// </summary>
        /// <returns>The maximal number of alarms supported by target machine.</returns>
        public int GetNumberOfSupportedAlrams() {
            // Supported count by major version: below 4 gives 0, versions 4 to 7 give 1, and 8 or
            // later gives MAX_ALARMS, so version 9 gives 5.
            if(amt.MajorVersion < 4) {
                return 0;
            }

            if(amt.MajorVersion < 8) {
                return 1;
            }
            
            return MAX_ALARMS;
        }

        /// <summary>
        /// Deletes the alarm of the target machine with the provided name.
        /// </summary>
        /// <param name="alarmName">The instance name of alarm to delete</param>
        public void DeleteOptionalAlarm(string alarmName) {
            // Optional alarms do not exist before AMT 8, so the request fails with NotSupported
            // without contacting the machine.
            if (amtVersion < 8) {
                throw new AlarmClockManageabilityException(string.Format("Failed to delete Optional Alarm, Optional Alarm was not supported on Intel AMT version {0}", amtVersion), "DeleteAlarm", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.NotSupported, "Invoke DeleteAlarm with DefaultAlarm instance.");
            }

            try {
                alarmClockImpl.DeleteAlarm(alarmName);
            }
            catch (AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException(string.Format("Failed to delete Optional Alarm Name {0}.", alarmName), "DeleteAlarm", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
        }

        /// <summary>
        /// Deletes all alarms on target machine
        /// </summary>
        public void DeleteAllAlarms() {
            // Before AMT 8, clearing the settings removes the single alarm and any exception type
            // is wrapped. From 8, only AlarmClockManageabilityException is caught.
            if (amtVersion < 8) {
                try {
                    alarmClockImpl.ClearSettings();
                }
                catch (Exception e) {
                    throw new AlarmClockManageabilityException("Failed to delete all alarms.", "DeleteAllAlarms", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.GeneralError, string.Empty, e);
                }
            }
            else {
                try {
                    alarmClockImpl.DeleteAllAlarms();
                }
                catch(AlarmClockManageabilityException e) {
                    throw new AlarmClockManageabilityException("Failed to delete all alarms.", "DeleteAllAlarms", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
                }
            }
        }

        /// <summary>
        /// Gets all alarm on target machine as an instance of AlarmClockList if this machine supports Intel AMT 4.0 or 5.0
        /// </summary>
        /// <returns>All alarms as an instance of AlarmClockList</returns>
        private AlarmClockList GetBasicAlarmSettings() {

            AlarmClockSettings settings;

            try {
                // Any exception from the read, not only alarm-clock ones, is wrapped as
                // GeneralError.
                settings = alarmClockImpl.GetAlarmClockSettings();
            }
            catch(Exception e) {
                throw new AlarmClockManageabilityException("Failed to get all alarm clock settings.", "GetAllAlarmsSettings", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.GeneralError, string.Empty, e);
            }

            // A NextAlarmTime in year 1, the year of default(DateTime), is read as no alarm set,
            // and the result then has a null DefaultAlarm.
            if (settings.NextAlarmTime.Year != 1) {

                // The interval is rebuilt from days, hours and minutes only, so a stored 1 day 2
                // hours 30 minutes becomes 1.02:30:00. Without an interval, the alarm is returned
                // as a one-time alarm.
                if (settings.AlarmInterval != null) {
                    TimeSpan ts = new TimeSpan(settings.AlarmInterval.Days, settings.AlarmInterval.Hours, settings.AlarmInterval.Minutes, 0);
                    return new AlarmClockList(new DefaultAlarm(settings.NextAlarmTime, TimeZoneInfo.Utc, ts));
                }
                else {
                    return new AlarmClockList(new DefaultAlarm(settings.NextAlarmTime, TimeZoneInfo.Utc));

                }
            }
            else {
                return new AlarmClockList { DefaultAlarm = null };
            }

        }

        /// <summary>
        /// Builds a new list rather than changing the input, reading each start time's ticks as
        /// wall-clock time in the alarm's TimeZone. For example, 09:00 in a zone at UTC+2 on that
        /// date becomes 07:00 UTC, and the copy is then tagged with TimeZoneInfo.Utc.
        /// </summary>
        private static AlarmClockList ConvertToUTC(AlarmClockList alarmClocksList) {
            AlarmClockList alarmClockListWithUtcStartTimes = new AlarmClockList();
            if (alarmClocksList.DefaultAlarm != null) {
                // The copy starts with the original time and is overwritten only when the zone is
                // not UTC, so a UTC default alarm passes through unchanged.
                DefaultAlarm defaultAlarmWithUtcStartTime = new DefaultAlarm(alarmClocksList.DefaultAlarm.Value.StartTime, TimeZoneInfo.Utc, alarmClocksList.DefaultAlarm.Value.Interval);

                //Convert DefaultAlarm start time to Utc time
                if (alarmClocksList.DefaultAlarm.Value.TimeZone != TimeZoneInfo.Utc) {
                    // Rebuilding the time with Unspecified kind lets ConvertTimeToUtc apply the
                    // given zone whatever Kind StartTime had, avoiding the argument error raised
                    // when the Kind disagrees with the source zone.
                    defaultAlarmWithUtcStartTime.StartTime = TimeZoneInfo.ConvertTimeToUtc(new DateTime(alarmClocksList.DefaultAlarm.Value.StartTime.Ticks, DateTimeKind.Unspecified), alarmClocksList.DefaultAlarm.Value.TimeZone);
                }
                alarmClockListWithUtcStartTimes.DefaultAlarm = defaultAlarmWithUtcStartTime;
                
            }

            List<OptionalAlarm> optionalAlarmWithUtcStartTime = new List<OptionalAlarm>();
            //Convert each OptionalAlarm start time to Utc time
            foreach (OptionalAlarm optionalAlarm in alarmClocksList.OptionalAlarms) {
                if(optionalAlarm.TimeZone != TimeZoneInfo.Utc) {
                    // A zero interval means a one-time alarm, so the copy carries DeleteOption
                    // instead of an interval; recurring alarms keep their Interval.
                    if(optionalAlarm.Interval.TotalSeconds != 0) {
                        optionalAlarmWithUtcStartTime.Add(new OptionalAlarm(optionalAlarm.AlarmName, TimeZoneInfo.ConvertTimeToUtc(new DateTime(optionalAlarm.StartTime.Ticks, DateTimeKind.Unspecified), optionalAlarm.TimeZone), TimeZoneInfo.Utc, optionalAlarm.Interval));
                    }
                    else {
                        optionalAlarmWithUtcStartTime.Add(new OptionalAlarm(optionalAlarm.AlarmName, TimeZoneInfo.ConvertTimeToUtc(new DateTime(optionalAlarm.StartTime.Ticks, DateTimeKind.Unspecified), optionalAlarm.TimeZone), TimeZoneInfo.Utc, optionalAlarm.DeleteOption));
                    }
                    
                }
                else {
                    // Alarms already in UTC are added as they are.
                    optionalAlarmWithUtcStartTime.Add(optionalAlarm);
                }
            }

            alarmClockListWithUtcStartTimes.OptionalAlarms = optionalAlarmWithUtcStartTime;
            

                return alarmClockListWithUtcStartTimes;
        }

        private void ValidateDates(AlarmClockList alarmClocksList) {
            //Get AMT time in UTC
            DateTime amtDateTime;
            try {
                // Start times are checked against the AMT network time, not the local clock.
                amtDateTime = amt.TimeSynchronization.GetNetworkTime();
            }
            catch(Exception e) {
                throw new AlarmClockManageabilityException("Failed to get Intel AMT network time.", "ValidateDates", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.GeneralError, string.Empty, e);
            }

            //Get time difference from local time for time zone validation
            TimeSpan res = new TimeSpan();
            // The AMT clock must lie within five minutes of the local UTC clock. For example, AMT
            // at 10:07 while the local clock reads 10:00 gives 7 minutes and fails, because the
            // AMT time is then taken to be in another zone.
            res = amtDateTime - DateTime.UtcNow;

            if(Math.Abs(res.TotalMinutes) > 5) {
                throw new AlarmClockManageabilityException("The Intel AMT network time is in an unknown time zone", "ValidateDates", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.GeneralError, "Use IAMTInstance.TimeSynchronization.SetUtcNetworkTime() to adjust the Intel AMT network time to UTC time.");
            }

            //if default alarm exist
            if(alarmClocksList.DefaultAlarm != null) {
                //Validate date not passed
                if(alarmClocksList.DefaultAlarm.Value.StartTime < amtDateTime) {
                    // A start time equal to the AMT time passes; only strictly earlier times are
                    // rejected.
                    throw new AlarmClockManageabilityException("StartTime property of DefaultAlarm already passed.", "ValidateDates", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.InvalidInput, string.Empty);
                }
            }

            //if optional alarm exist
            alarmClocksList.OptionalAlarms.ForEach(alarm => {
                // Optional alarms are checked in list order, and the first past start time throws,
                // naming that alarm.
                if(alarm.StartTime < amtDateTime) {
                    throw new AlarmClockManageabilityException(string.Format("StartTime property of {0} already passed.",alarm.AlarmName), "ValidateDates", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.InvalidInput, string.Empty);
                }
            });
        }

        /// <summary>
        /// Deletes machine alarms that are one-time (zero interval), that start before the local
        /// UTC clock, and whose name is not among the new alarms. Returns the count so the caller
        /// can compute freed slots. A failing delete stops the loop and is rethrown, and alarms
        /// already deleted stay deleted.
        /// </summary>
        private int DeleteUnusedAlarms(List<OptionalAlarm> AMTAlarms, List<OptionalAlarm> newAlarms) {
            int numOfDeletedAlarms = 0;

            foreach(OptionalAlarm alarm in AMTAlarms) {

                if (alarm.Interval.TotalSeconds == 0 && alarm.StartTime < DateTime.UtcNow) {
                    // The check treats a Find result with a null or empty AlarmName as meaning no
                    // new alarm has this name.
                    if (String.IsNullOrEmpty(newAlarms.Find(a => a.AlarmName == alarm.AlarmName).AlarmName)) {
                        try {
                            alarmClockImpl.DeleteAlarm(alarm.AlarmName);
                            numOfDeletedAlarms++;
                        }
                        catch (AlarmClockManageabilityException e) {
                            throw new AlarmClockManageabilityException("Failed to delete old alarms.", "DeleteOldAlarms", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
                        }
                    }
                }
            }

            return numOfDeletedAlarms;
        }

        /// <summary>
        /// Writes the single pre-8 alarm. A non-zero interval becomes a recurring alarm built from
        /// days, hours and minutes, dropping seconds; a zero interval becomes a one-time alarm. Any
        /// exception is wrapped as GeneralError.
        /// </summary>
        private void SetDefaultAlarm(DefaultAlarm alarm) {
            try {
                //Check if interval is 0, use SetSingleAlarm if so
                if (alarm.Interval.TotalSeconds != 0) {
                    AlarmInterval interval = new AlarmInterval(alarm.Interval.Days, alarm.Interval.Hours, alarm.Interval.Minutes);
                    alarmClockImpl.SetRecurringAlarm(alarm.StartTime, interval);
                }
                else {
                    alarmClockImpl.SetSingleAlarm(alarm.StartTime);
                }
            }
            catch (Exception e) {
                throw new AlarmClockManageabilityException("Failed to set Default Alarm.", "SetDefaultAlarm", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Writes each requested alarm by name: first a create, then an update, then a retry after
        /// freeing slots held by expired one-time alarms. AMTAlarms stays null until the first
        /// failed update, so until then every alarm is sent as a create; afterwards, names already
        /// on the machine are sent as updates. The slot cleanup and capacity check run at most once
        /// per call, guarded by firstFull.
        /// </summary>
        private void SetMultipleAlarms(AlarmClockList alarmClocksList) {
            List<OptionalAlarm> newAlarms = alarmClocksList.OptionalAlarms;
            if (alarmClocksList.DefaultAlarm != null) {
                // The default alarm joins the write list under the reserved name, keeping its
                // start time and zone, before the loop starts; on the CreateOrUpdateAlarms path
                // ConvertToUTC has already made it UTC.
                OptionalAlarm defaultAlarm = new OptionalAlarm(DEFAULT_ALARM_NAME, alarmClocksList.DefaultAlarm.Value.StartTime, alarmClocksList.DefaultAlarm.Value.TimeZone, alarmClocksList.DefaultAlarm.Value.Interval);
                newAlarms.Add(defaultAlarm);
            }

            List<OptionalAlarm> AMTAlarms = null;
            
            bool firstFull = false;
            int numOfDeletedAlarms = 0;

            //Insert all of the alarms to MEBX
            foreach (OptionalAlarm optionalAlarm in newAlarms) {
                try {
                    //On first iteration alarm will always be created just assume alarm will be successfully created.
                    if(AMTAlarms == null) {
                        alarmClockImpl.CreateAlarm(optionalAlarm);
                    }
                    //After first iteration check if this alarm already exist
                    else if (AMTAlarms.FindIndex(alarm => alarm.AlarmName == optionalAlarm.AlarmName) != -1) {
                        //IF it does exist update
                        alarmClockImpl.UpdateAlarm(optionalAlarm);
                    }
                    else {
                        //Else create it
                        alarmClockImpl.CreateAlarm(optionalAlarm);
                    }
                }
                catch (AlarmClockManageabilityException e) {
                    // A failed create or update is retried as an update, and success moves on to
                    // the next alarm.
                    try {
                        //If alarm can't be created its because it already exists, but it wasn't detected before, so we can just update it
                        alarmClockImpl.UpdateAlarm(optionalAlarm);
                        continue;
                    }
                    catch (AlarmClockManageabilityException update_exception) {
                        try {
                            //If update failed we need to delete all old alarms and try creating again.
                            
                            //first: get all alarms from target machine
                            if(AMTAlarms == null) {
                                // The machine's alarms are fetched once, on the first failed
                                // update, and reused for the create-or-update choice of every
                                // later alarm.
                                AMTAlarms = alarmClockImpl.GetAllAlarms();
                            }


                            //second: cause to override we need to delete all old alarms.
                            if (!firstFull) {
                                firstFull = true;

                                //delete all old alarms from AMT
                                numOfDeletedAlarms = DeleteUnusedAlarms(AMTAlarms, newAlarms);

                                //Get the number of new alarms we're trying to set
                                int newFutureAlarmsCount = 0;
                                // Counts requested alarms, other than the default one, that are
                                // not on the machine according to the equality Contains uses.
                                foreach (OptionalAlarm alarm in newAlarms) {
                                    if (alarm.AlarmName != DEFAULT_ALARM_NAME && !AMTAlarms.Contains(alarm)) {
                                        newFutureAlarmsCount++;
                                    }
                                }

                                //Validate that after deletion we'd still have space for the new requested alarms.
                                if (newFutureAlarmsCount > (MAX_ALARMS - (AMTAlarms.Count - numOfDeletedAlarms))) {
                                    // Free slots are MAX_ALARMS minus the alarms left after
                                    // deletion. For example, 5 on the machine with 2 deleted
                                    // leaves 3 and room for 2; then 3 new alarms throw
                                    // MaxLimitReached reporting 3 defined and at most 2 more.
                                    throw new AlarmClockManageabilityException(String.Format("{0} alarm(s) already defined. Cannot define more than {1} additional new alarms.", AMTAlarms.Count - numOfDeletedAlarms, MAX_ALARMS + numOfDeletedAlarms - AMTAlarms.Count), "SetMultipleAlarms", machineOrigin, Intel.Manageability.Exceptions.AlarmClockFailure.MaxLimitReached, string.Empty);
                                }

                                //try to set a new, the space is there
                                if(numOfDeletedAlarms > 0) {
                                    // The create is retried only if something was deleted;
                                    // otherwise control falls through to the throw below.
                                    alarmClockImpl.CreateAlarm(optionalAlarm);
                                    continue;
                                }
                            }
                        }
                        catch(AlarmClockManageabilityException third_exception) {
                            // A failure while fetching, deleting, checking capacity or recreating
                            // ends the whole write, and alarms already written stay on the
                            // machine.
                            throw new AlarmClockManageabilityException("Failed to set multiple alarms.","SetMultipleAlarms", machineOrigin, third_exception.Failure, third_exception.Tip, third_exception.PT_STATUS, third_exception);
                        }
                    }
                    
                    // Reached when no fallback continued the loop, either because nothing was
                    // freed or because the cleanup pass had already run for an earlier alarm; the
                    // first exception of this alarm is reported.
                    throw new AlarmClockManageabilityException("Failed to set multiple alarms.", "SetMultipleAlarms", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
                    
                }
            }
        }

        /// <summary>
        /// Passes the time to the backend after checking it is not before the AMT clock. Unlike
        /// CreateOrUpdateAlarms, no UTC conversion or version check is applied.
        /// </summary>
        public void SetSingleAlarm(DateTime nextTime) {
            ValidateNextTime(nextTime, "SetSingleAlarm");
            try {
                alarmClockImpl.SetSingleAlarm(nextTime);
            }
            catch (AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException(e.Message, "SetSingleAlarm", amt.WsManConnection.Address, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
            }
        }

        public void SetRecurringAlarm(DateTime nextTime, AlarmInterval interval) {
            // The interval is checked before the time, so a null interval fails without querying
            // the machine's clock.
            if (interval == null) {
                throw new AlarmClockManageabilityException("Error: Failed to set recurring alarm, please ensure the time and the interval are valid.", "SetRecurringAlarm", amt.WsManConnection.Address, Intel.Manageability.Exceptions.AlarmClockFailure.InvalidInput, "Next interval time cannot be null");
            }

            ValidateNextTime(nextTime, "SetRecurringAlarm");
            try {
                alarmClockImpl.SetRecurringAlarm(nextTime, interval);
            }
            catch (AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException(e.Message, "SetRecurringAlarm", amt.WsManConnection.Address, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
            }
        }

        public void SetRecurringAlarm(DateTime nextTime, string interval) {
            // This overload validates the time first, so the AMT clock is queried even when the
            // interval is null.
            ValidateNextTime(nextTime, "SetRecurringAlarm");
            if (interval == null) {
                throw new AlarmClockManageabilityException("Error: Failed to set recurring alarm, please ensure the time and the interval are valid.", "SetRecurringAlarm", amt.WsManConnection.Address, Intel.Manageability.Exceptions.AlarmClockFailure.InvalidInput, "Next interval time cannot be null");
            }

            try {
                alarmClockImpl.SetRecurringAlarm(nextTime, interval);
            }
            catch (AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException(e.Message, "SetRecurringAlarm", amt.WsManConnection.Address, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
            }
        }

        public void DisableAll() {
            try {
                // Clears the alarm settings on any version, without the version branch that
                // DeleteAllAlarms uses.
                alarmClockImpl.ClearSettings();
            }
            catch (AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException(e.Message, "DisableAll", amt.WsManConnection.Address, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
            }
        }

        public AlarmClockSettings GetAlarmClockSettings() {
            try {
                return alarmClockImpl.GetAlarmClockSettings();
            }
            catch (AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException(e.Message, "GetAlarmClockSettings", amt.WsManConnection.Address, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
            }
        }

        /// <summary>
        /// Rejects a time earlier than the AMT network time. Only then is clock skew measured, and
        /// a skew above five minutes adds a tip about the AMT time zone.
        /// </summary>
        private void ValidateNextTime(DateTime nextTime, string source) {
            try {
                DateTime amtDateTime = amt.TimeSynchronization.GetNetworkTime();
                if (nextTime < amtDateTime) {
                    string tip = string.Empty;

                    //Get time difference from local time for time zone validation
                    TimeSpan res = new TimeSpan();
                    res = amtDateTime - DateTime.UtcNow;

                    if (Math.Abs(res.TotalMinutes) > 5) {
                        tip = "The Intel AMT network time is in an unknown time zone. Use IAMTInstance.TimeSynchronization.SetUtcNetworkTime() to adjust the Intel AMT network time to UTC time";
                    }

                    // This exception is caught by the first catch below and rewrapped, so callers
                    // find the tip on its inner exception.
                    throw new AlarmClockManageabilityException("Date already passed.", source, amt.WsManConnection.Address, Intel.Manageability.Exceptions.AlarmClockFailure.InvalidInput, tip);
                }
            }
            catch (AlarmClockManageabilityException e) {
                throw new AlarmClockManageabilityException("Error: Failed to set single alarm, please ensure the time is valid.", source, amt.WsManConnection.Address, e.Failure, string.Empty, e);
            }
            catch (ManageabilityException e) {
                // Other manageability failures from the time query are reported as GeneralError.
                throw new AlarmClockManageabilityException("Error: Failed to set single alarm, please ensure the time is valid.", source, amt.WsManConnection.Address, Intel.Manageability.Exceptions.AlarmClockFailure.GeneralError, string.Empty, e);
            }
        }

    }
}
