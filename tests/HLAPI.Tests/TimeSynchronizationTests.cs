/*
 * Checks the time synchronization calls against a simulated device shared by every test of this
 * class, reading the service's properties straight from the device model through Service to see
 * what was written. The firmware test changes the reported core version and sets it back in a
 * finally block.
 */
using System;
using System.Linq;
using AmtDevice;
using Intel.Manageability;
using Intel.Manageability.TimeSynchronization;
using Xunit;

namespace HLAPI.Tests
{
    public class TimeSynchronizationTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public TimeSynchronizationTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Looks up the time synchronization service instance in the device model by class with a
        /// null key, under a lock on the model.
        /// </summary>
        private Instance Service
        {
            get
            {
                lock (fixture.Device.Model)
                {
                    return fixture.Device.Model.Find("AMT_TimeSynchronizationService", null);
                }
            }
        }

        [Fact]
        public void SetUtcNetworkTimeSetsTheDeviceClockToTheCallersUtcTime()
        {
            lock (fixture.Device.Model)
            {
                // Moves the device clock one day back, so the change made by SetUtcNetworkTime is
                // unmistakable.
                AmtDevice.Handlers.Core.SetNow(fixture.Device.Model, DateTime.UtcNow.AddDays(-1));
            }
            using (IAMTInstance amt = fixture.Connect())
            {
                // The 23.9 to 24.1 hour range allows for time passing between setting the clock
                // and reading it.
                Assert.InRange((DateTime.UtcNow - amt.TimeSynchronization.GetNetworkTime()).TotalHours, 23.9, 24.1);

                amt.TimeSynchronization.SetUtcNetworkTime();

                Assert.InRange((DateTime.UtcNow - amt.TimeSynchronization.GetNetworkTime()).TotalSeconds, -5, 5);
                // Once the clock is set through this call, the time setter reads Configured.
                Assert.Equal(TimeSetter.Configured, amt.TimeSynchronization.GetTimeSetter());
            }
        }

        [Fact]
        public void SetSyncTimeStateChangesTheLocalSyncState()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.TimeSynchronization.SetSyncTimeState(false);
                // After disabling, the state reads DefaultFalse and the device property holds "1";
                // enabling again gives ConfiguredTrue.
                Assert.Equal(SyncTimeEnabledState.DefaultFalse, amt.TimeSynchronization.GetSyncTimeEnabledState());
                Assert.Equal("1", Service["LocalTimeSyncEnabled"]);

                amt.TimeSynchronization.SetSyncTimeState(true);
                Assert.Equal(SyncTimeEnabledState.ConfiguredTrue, amt.TimeSynchronization.GetSyncTimeEnabledState());
            }
        }

        [Fact]
        public void TheLocalSyncCallsAreRefusedBeforeFirmware9WithoutReachingTheDevice()
        {
            Instance version;
            lock (fixture.Device.Model)
            {
                version = fixture.Device.Model.OfClass("CIM_SoftwareIdentity").First(i => i["InstanceID"] == "AMT FW Core Version");
                // Reports core firmware 8.1.20, so the library sees a version below 9.
                version["VersionString"] = "8.1.20";
            }
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    string before = Service["LocalTimeSyncEnabled"];
                    TimeSynchronizationManageabilityException e = Assert.Throws<TimeSynchronizationManageabilityException>(() => amt.TimeSynchronization.SetSyncTimeState(before == "1"));
                    Assert.Equal(TimeSynchronizationFailures.NotSupported, e.Failure);
                    // The device property is unchanged, so the refused call wrote nothing to the
                    // device.
                    Assert.Equal(before, Service["LocalTimeSyncEnabled"]);
                    Assert.Equal(TimeSynchronizationFailures.NotSupported, Assert.Throws<TimeSynchronizationManageabilityException>(() => amt.TimeSynchronization.GetTimeSetter()).Failure);
                }
            }
            finally
            {
                lock (fixture.Device.Model)
                {
                    // Sets the version to 16.1.25 even when an assertion fails, so later tests see
                    // a version of 9 or above.
                    version["VersionString"] = "16.1.25";
                }
            }
        }
    }
}
