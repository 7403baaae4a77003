/*
 * Tests the alarm clock against the simulated device. The default alarm and named optional alarms
 * are set, listed, changed and deleted, and wrong input, missing alarms and the device's limit of
 * five alarms must map to AlarmClockFailure values. xUnit builds a new instance of this class for
 * each test, so the constructor calls DeviceState.Reset for the two alarm classes before each
 * test. It also takes a start time one day ahead, so every alarm set lies in the future. The last
 * test lowers the firmware version string in the model and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AmtDevice;
using Intel.Manageability;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Exceptions;
using Xunit;

namespace HLAPI.Tests
{
    public class AlarmClockTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;
        private readonly DateTime start;

        public AlarmClockTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            DeviceState.Reset(fixture.Device, "IPS_AlarmClockOccurrence", "AMT_AlarmClockService");
            DateTime tomorrow = DateTime.UtcNow.AddDays(1);
            // Seconds and fractions are dropped and the time stays UTC; for example, 10:15:42.7
            // tomorrow becomes 10:15:00, so expected values have no part below the minute.
            start = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, tomorrow.Hour, tomorrow.Minute, 0, DateTimeKind.Utc);
        }

        [Fact]
        public void AlarmsAreSetListedChangedAndDeleted()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IAlarmClock clock = amt.AlarmClock;
                // SetSingleAlarm sets the default alarm, which reads back with a zero interval.
                clock.SetSingleAlarm(start);
                // backup recurs daily; patch is deleted automatically once it has run.
                clock.CreateOrUpdateAlarms(new AlarmClockList(new List<OptionalAlarm>
                {
                    new OptionalAlarm("backup", start.AddHours(2), TimeZoneInfo.Utc, new TimeSpan(1, 0, 0, 0)),
                    new OptionalAlarm("patch", start.AddHours(3), TimeZoneInfo.Utc, DeleteOptions.AutoDeleteOnCompletion)
                }));

                AlarmClockList all = clock.GetAllAlarmsSettings();
                Assert.Equal(start, all.DefaultAlarm.Value.StartTime);
                Assert.Equal(TimeSpan.Zero, all.DefaultAlarm.Value.Interval);
                // Single fails unless exactly one alarm has the name.
                OptionalAlarm backup = all.OptionalAlarms.Single(a => a.AlarmName == "backup");
                Assert.Equal(start.AddHours(2), backup.StartTime);
                Assert.Equal(TimeSpan.FromDays(1), backup.Interval);
                Assert.Equal(DeleteOptions.AutoDeleteOnCompletion, all.OptionalAlarms.Single(a => a.AlarmName == "patch").DeleteOption);

                // The default alarm exists, so the recurring one updates it.
                clock.SetRecurringAlarm(start.AddMinutes(30), new AlarmInterval(0, 12, 0));
                AlarmClockSettings settings = clock.GetAlarmClockSettings();
                // The next alarm time is the updated default alarm, 30 minutes after start, which
                // is earlier than backup at two hours.
                Assert.Equal(start.AddMinutes(30), settings.NextAlarmTime);
                Assert.Equal(12, settings.AlarmInterval.Hours);

                clock.DeleteOptionalAlarm("backup");
                clock.DeleteDefaultAlarm();
                all = clock.GetAllAlarmsSettings();
                // With the default alarm deleted, DefaultAlarm is null and only patch remains.
                Assert.Null(all.DefaultAlarm);
                Assert.Equal("patch", all.OptionalAlarms.Single().AlarmName);

                clock.DeleteAllAlarms();
                // DeleteAllAlarms leaves no occurrence instance in the device model.
                Assert.Empty(fixture.Device.Model.OfClass("IPS_AlarmClockOccurrence"));
                // The device supports five alarms; the limit test fills them with the default
                // alarm and four optional ones.
                Assert.Equal(5, clock.GetNumberOfSupportedAlrams());
            }
        }

        [Fact]
        public void ASingleAlarmOverARecurringOneStopsItRecurring()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.AlarmClock.SetRecurringAlarm(start, new AlarmInterval(0, 12, 0));
                amt.AlarmClock.SetSingleAlarm(start.AddHours(1));
                // SetSingleAlarm over a recurring default alarm replaces it, and its interval
                // drops to zero.
                Assert.Equal(TimeSpan.Zero, amt.AlarmClock.GetAllAlarmsSettings().DefaultAlarm.Value.Interval);
            }
        }

        [Fact]
        public void TheSettingsReportTheDefaultAlarmAmongOthers()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.AlarmClock.CreateOrUpdateAlarms(new AlarmClockList(new List<OptionalAlarm>
                {
                    new OptionalAlarm("backup", start.AddHours(2), TimeZoneInfo.Utc, new TimeSpan(1, 0, 0, 0)),
                    new OptionalAlarm("patch", start.AddHours(3), TimeZoneInfo.Utc, DeleteOptions.NoDelete)
                }));
                amt.AlarmClock.SetSingleAlarm(start);
                // The optional alarms fall at two and three hours after start, so the default
                // alarm at start is the next one reported.
                Assert.Equal(start, amt.AlarmClock.GetAlarmClockSettings().NextAlarmTime);
            }
        }

        [Fact]
        public void WrongInputMissingAlarmsAndTheLimitAreRefused()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IAlarmClock clock = amt.AlarmClock;
                // An alarm one hour in the past is refused as InvalidInput.
                Assert.Equal(AlarmClockFailure.InvalidInput, Assert.Throws<AlarmClockManageabilityException>(
                    () => clock.SetSingleAlarm(DateTime.UtcNow.AddHours(-1))).Failure);
                // "DefaultAlarm" is refused as the name of an optional alarm.
                Assert.Equal(AlarmClockFailure.InvalidInput, Assert.Throws<AlarmClockManageabilityException>(
                    () => clock.CreateOrUpdateAlarms(new AlarmClockList(new List<OptionalAlarm> { new OptionalAlarm("DefaultAlarm", start, TimeZoneInfo.Utc, DeleteOptions.NoDelete) }))).Failure);
                // Deleting an alarm that does not exist gives NotExist.
                Assert.Equal(AlarmClockFailure.NotExist, Assert.Throws<AlarmClockManageabilityException>(() => clock.DeleteOptionalAlarm("backup")).Failure);

                // The default alarm and four optional ones fill the device.
                clock.CreateOrUpdateAlarms(new AlarmClockList(new DefaultAlarm(start, TimeZoneInfo.Utc),
                    Enumerable.Range(1, 4).Select(i => new OptionalAlarm("alarm" + i, start.AddHours(i), TimeZoneInfo.Utc, DeleteOptions.NoDelete)).ToList()));
                AlarmClockManageabilityException full = Assert.Throws<AlarmClockManageabilityException>(() => clock.CreateOrUpdateAlarms(
                    new AlarmClockList(new List<OptionalAlarm> { new OptionalAlarm("alarm5", start, TimeZoneInfo.Utc, DeleteOptions.NoDelete) })));
                // A sixth alarm is refused as MaxLimitReached, and the model still holds exactly
                // five occurrences.
                Assert.Equal(AlarmClockFailure.MaxLimitReached, full.Failure);
                Assert.Equal(5, fixture.Device.Model.OfClass("IPS_AlarmClockOccurrence").Count());

                // Once the one-shot alarm1 has run out, its slot is freed for the new alarm.
                fixture.Device.Model.OfClass("IPS_AlarmClockOccurrence").Single(a => a["InstanceID"] == "alarm1")
                    .Values("StartTime").Single().Embedded.Single().Value = "2020-01-01T00:00:00Z";
                // The request that was refused at the limit now succeeds, so an expired one-shot
                // alarm no longer counts toward the five.
                clock.CreateOrUpdateAlarms(new AlarmClockList(new List<OptionalAlarm> { new OptionalAlarm("alarm5", start, TimeZoneInfo.Utc, DeleteOptions.NoDelete) }));
                Assert.Contains("alarm5", clock.GetAllAlarmsSettings().OptionalAlarms.Select(a => a.AlarmName));
            }
        }

        [Fact]
        public void BeforeVersion8TheServiceKeepsOneAlarmInUtc()
        {
            // The firmware version lives in the CIM_SoftwareIdentity instance whose InstanceID is
            // "AMT FW Core Version"; the test edits it in the model directly, without a
            // connection.
            Instance version = fixture.Device.Model.Find("CIM_SoftwareIdentity", new List<Property> { new Property("InstanceID", "AMT FW Core Version") });
            string was = version["VersionString"];
            version["VersionString"] = "7.0.0";
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    // The default alarm is set while the device reports version 7.0.0, so this
                    // follows the path that the test's name gives for versions before 8.
                    amt.AlarmClock.SetRecurringAlarm(start, new AlarmInterval(1, 2, 0));
                    // The alarm time reads back as UTC, not as local time.
                    AlarmClockSettings settings = amt.AlarmClock.GetAlarmClockSettings();
                    Assert.Equal(DateTimeKind.Utc, settings.NextAlarmTime.Kind);
                    Assert.Equal(start, settings.NextAlarmTime);
                    // One day and two hours must read back as 26 hours in total, however they are
                    // split between days and hours.
                    Assert.Equal(26, settings.AlarmInterval.Days * 24 + settings.AlarmInterval.Hours);
                    Assert.Equal(start, amt.AlarmClock.GetAllAlarmsSettings().DefaultAlarm.Value.StartTime);
                }
            }
            finally
            {
                // Restores the version even when an assert fails, because the other tests share
                // the device and expect its original version.
                version["VersionString"] = was;
            }
        }
    }
}
