/*
 * Checks that setting the next boot writes each requested flag into the device's
 * AMT_BootSettingData instance and marks the boot configuration as the next one, and that a later
 * call with other flags clears the ones it no longer names.
 */
using System.Linq;
using Intel.Manageability;
using Intel.Manageability.BootControl;
using Xunit;

namespace HLAPI.Tests
{
    public class BootControlTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public BootControlTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SetNextBootWritesTheFlagsAndMakesTheConfigurationTheNextOne()
        {
            // Fetched once before connecting, so every check below relies on the device updating
            // this same instance in place.
            AmtDevice.Instance settings = fixture.Device.Model.Find("AMT_BootSettingData", null);
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.BootControl.SetNextBoot(BootOptionsFlags.ConfigurationDataReset | BootOptionsFlags.LockSleepButton);
                Assert.Equal("true", settings["ConfigurationDataReset"]);
                Assert.Equal("true", settings["LockSleepButton"]);
                Assert.Equal("false", settings["UserPasswordBypass"]);
                // Picks the CIM_ElementSettingData association whose SettingData reference points
                // at a CIM_BootConfigSetting; Single fails the test if there are none or several,
                // and an IsNext of "1" marks that configuration as next.
                Assert.Equal("1", fixture.Device.Model.OfClass("CIM_ElementSettingData").Single(a => a.RefOf("SettingData")?.Class == "CIM_BootConfigSetting")["IsNext"]);

                // A second call replaces rather than adds, so both flags from the first call must
                // now read "false".
                amt.BootControl.SetNextBoot(BootOptionsFlags.UserPasswordBypass);
                Assert.Equal("false", settings["ConfigurationDataReset"]);
                Assert.Equal("false", settings["LockSleepButton"]);
                Assert.Equal("true", settings["UserPasswordBypass"]);
            }
        }
    }
}
