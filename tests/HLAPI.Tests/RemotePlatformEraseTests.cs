/*
 * Tests remote platform erase on the fixture device: turning it on and off, reading the erase
 * capabilities and the OEM vendor id, setting the next boot to erase, subscribing to its events,
 * reading those events and refusing old firmware. The tests call the library and then read the
 * device model directly through Find to see what was written, or they change model properties to
 * cause failures. Every such change is undone in a finally block, because the other tests in the
 * class run against the same device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Manageability;
using Intel.Manageability.AccessMonitor;
using Intel.Manageability.Exceptions;
using Intel.Manageability.RemotePlatformErase;
using Xunit;

namespace HLAPI.Tests
{
    public class RemotePlatformEraseTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public RemotePlatformEraseTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Gives direct access to a device instance, used both to check what the library wrote and
        /// to change properties under it.
        /// </summary>
        private AmtDevice.Instance Find(string cls)
        {
            return fixture.Device.Model.Find(cls, null);
        }

        [Fact]
        public void EnableAndDisableChangeTheStateInAmt()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IRemotePlatformErase rpe = amt.RemotePlatformErase;
                // BIOS-side enablement is already true on the fixture device; only the AMT-side
                // state is switched here.
                Assert.True(rpe.IsRPEEnabledInBIOS());
                rpe.EnableRPEInAMT();
                Assert.True(rpe.IsRPEEnabledInAMT());
                Assert.Equal("32770", Find("CIM_BootService")["EnabledState"]);

                // PlatformErase is set to true first so the later check proves DisableRPEInAMT
                // clears it, rather than finding it already false.
                Find("AMT_BootSettingData")["PlatformErase"] = "true";
                rpe.DisableRPEInAMT(BootEnabledState.Disabled);
                Assert.False(rpe.IsRPEEnabledInAMT());
                Assert.Equal("false", Find("AMT_BootSettingData")["PlatformErase"]);
            }
        }

        [Fact]
        public void TheEraseOptionsAreTheDeviceCapabilityBits()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // Every option except the golden config reload is reported, and that missing
                // option is the one the NotSupported test below requests.
                RPEEraseOptions options = amt.RemotePlatformErase.EraseOptions;
                Assert.True(options.SecureEraseAllSSDs && options.VerifyStorageErase && options.GenerateSanitizationReport
                    && options.TPMClear && options.OEMCustomAction && options.ClearBiosNVMVariables);
                Assert.False(options.BiosReloadOfGoldenConfig);
            }
        }

        [Fact]
        public void TheOemVendorIdIsReadAndANullOneIsNotSupported()
        {
            // The settings instance is fetched before connecting so the test can change and
            // restore its OemID while the instance is open.
            AmtDevice.Instance settings = Find("AMT_GeneralSettings");
            using (IAMTInstance amt = fixture.Connect())
            {
                Assert.Equal((ushort)4660, amt.RemotePlatformErase.GetOemVendorID());
                // Without an OemID on the device, reading the vendor id fails.
                settings["OemID"] = null;
                try
                {
                    // Only the inner exception two levels down is checked; the outer exception's
                    // own Failure is not compared.
                    RPEmanageabilityException e = Assert.Throws<RPEmanageabilityException>(() => amt.RemotePlatformErase.GetOemVendorID());
                    // The backend wraps its NotSupported as a GeneralError.
                    Assert.Equal(RPEFailure.NotSupported, ((RPEmanageabilityException)e.InnerException.InnerException).Failure);
                }
                finally
                {
                    // The value is put back even if an assertion fails, since the first check
                    // depends on it.
                    settings["OemID"] = "4660";
                }
            }
        }

        [Fact]
        public void SetNextBootToRpeSendsTheEraseParametersAndLeavesAnAuditRecord()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IRemotePlatformErase rpe = amt.RemotePlatformErase;
                // The count is taken first because other tests may already have added records, so
                // the check is for exactly one more.
                int before = rpe.GetMEUnconfigureRecordFromAuditLog().Count;
                RPEEraseOptions options = new RPEEraseOptions { SecureEraseAllSSDs = true, GenerateSanitizationReport = true };
                // Only an SSD password is given and the third argument is empty, so two parameters
                // are sent: the option mask and the SSD password.
                rpe.SetNextBootToRPE(options, "ssd-pass", "");

                AmtDevice.Instance settings = Find("AMT_BootSettingData");
                Assert.Equal("true", settings["PlatformErase"]);
                Assert.Equal("2", settings["UefiBootNumberOfParams"]);
                // The parameters are stored as Base64 in the model; after decoding, the first 20
                // bytes hold both headers, and the 8 ASCII bytes of "ssd-pass" follow, matching
                // the length 8 in the second header.
                byte[] tlvs = Convert.FromBase64String(settings["UefiBootParametersArray"]);
                // Vendor 0x8086, type 1, length 4: the mask with bits 2 and 4; then type 0x14, the SSD password.
                Assert.Equal(new byte[] { 0x86, 0x80, 1, 0, 4, 0, 0, 0, 20, 0, 0, 0, 0x86, 0x80, 0x14, 0, 8, 0, 0, 0 }, tlvs.Take(20).ToArray());
                Assert.Equal("ssd-pass", System.Text.Encoding.ASCII.GetString(tlvs, 20, 8));

                List<AuditRecord> records = rpe.GetMEUnconfigureRecordFromAuditLog();
                Assert.Equal(before + 1, records.Count);
                // Every record returned carries this description, not just the new one.
                Assert.All(records, r => Assert.Equal("ME Unconfigure option set", r.ExtendedData["BootOptionsDescription"].ValueName));
                // The newest record is the one just added, attributed to the fixture user.
                Assert.Equal(DeviceFixture.User, records.Last().UserNameOrSID);
            }
        }

        [Fact]
        public void AnEraseOptionTheDeviceLacksIsNotSupported()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // The device lacks only the golden config reload capability, so asking for it
                // fails with NotSupported.
                RPEmanageabilityException e = Assert.Throws<RPEmanageabilityException>(() =>
                    amt.RemotePlatformErase.SetNextBootToRPE(new RPEEraseOptions { BiosReloadOfGoldenConfig = true }, "", ""));
                Assert.Equal(RPEFailure.NotSupported, e.Failure);
            }
        }

        [Fact]
        public void SubscribingRegistersAFilterThatLogsTheRpeEvents()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.RemotePlatformErase.SubscribeToRPEEvents();
                // Subscribing adds a PET filter, found here by its PolicyID; Single also fails if
                // a second filter with that id exists.
                AmtDevice.Instance filter = fixture.Device.Model.OfClass("AMT_PETFilterSetting").Single(f => f["PolicyID"] == "9");
                Assert.Equal("true", filter["LogOnEvent"]);
                Assert.Equal("15", filter["EventSensorType"]);
                Assert.Equal("111", filter["EventType"]);
                Assert.Equal("255", filter["EventOffset"]);
            }
        }

        [Fact]
        public void OnlyTheRpeEventsAreTakenFromTheEventLog()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                List<Intel.Manageability.Events.Record> events = amt.RemotePlatformErase.GetRPEEventsFromEventLog(1, 10).ToList();
                // Of the log records from index 1 up to 10, only two are erase events, returned in
                // order with offsets 3 and 5.
                Assert.Equal(new byte[] { 3, 5 }, events.Select(r => r.EventOffset.Id).ToArray());

                // The device refuses record index 0.
                RPEmanageabilityException e = Assert.Throws<RPEmanageabilityException>(() => amt.RemotePlatformErase.GetRPEEventsFromEventLog(0, 10));
                Assert.Equal(RPEFailure.GeneralError, e.Failure);
            }
        }

        [Fact]
        public void FirmwareBefore16IsNotSupported()
        {
            AmtDevice.Instance version = fixture.Device.Model.OfClass("CIM_SoftwareIdentity").Single(s => s["InstanceID"] == "AMT FW Core Version");
            // A version below 16 makes the feature unavailable; the finally block restores the
            // version, because every other test here needs it.
            version["VersionString"] = "15.0.40";
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    // The exception comes from reading the RemotePlatformErase property itself,
                    // before any call on it.
                    Assert.Throws<ManageabilityFeatureNotSupportedException>(() => amt.RemotePlatformErase);
                }
            }
            finally
            {
                version["VersionString"] = "16.1.25";
            }
        }
    }
}
