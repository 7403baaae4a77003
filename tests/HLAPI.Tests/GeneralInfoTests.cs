/*
 * Checks GetFQDN and feature gating by editing properties of the fixture's device model through
 * WithDevice, which restores the old value even when the check fails, so later tests see the model
 * unchanged. FQDN answers follow the device's DomainName and HostOSFQDN. A SKU version not in the
 * feature table leaves the feature list empty, and a core firmware version below 6 refuses the
 * host FQDN.
 */
using System;
using System.Linq;
using AmtDevice;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Xunit;

namespace HLAPI.Tests
{
    public class GeneralInfoTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public GeneralInfoTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Sets a property of a device instance for the duration of the action, then puts it back.</summary>
        private void WithDevice(string cls, string instanceId, string property, string value, Action action)
        {
            // Kept outside the lock so the finally block can restore the same instance that was
            // changed.
            Instance instance;
            string old;
            lock (fixture.Device.Model)
            {
                // A null instanceId takes the first instance of the class; First throws if nothing
                // matches, before anything has been changed.
                instance = fixture.Device.Model.OfClass(cls).First(i => instanceId == null || i["InstanceID"] == instanceId);
                old = instance[property];
                instance[property] = value;
            }
            try
            {
                // The action runs with the lock released; only the change and its undo hold it.
                action();
            }
            finally
            {
                lock (fixture.Device.Model)
                {
                    // Restored under the lock as well, whether the action passed or threw.
                    instance[property] = old;
                }
            }
        }

        [Fact]
        public void GetFQDNReturnsTheFirmwaresAndTheHostsNames()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // With the model unchanged, the firmware and the host report the same name.
                Assert.Equal("amt-device.example.test", amt.GeneralInfo.GetFQDN(FQDN.Amt));
                Assert.Equal("amt-device.example.test", amt.GeneralInfo.GetFQDN(FQDN.Host));
                // With an empty DomainName, the firmware's FQDN is just the bare host name.
                WithDevice("AMT_GeneralSettings", null, "DomainName", "", () => Assert.Equal("amt-device", amt.GeneralInfo.GetFQDN(FQDN.Amt)));
                // The host FQDN follows HostOSFQDN independently of the firmware's own name.
                WithDevice("AMT_GeneralSettings", null, "HostOSFQDN", "host.example.test", () => Assert.Equal("host.example.test", amt.GeneralInfo.GetFQDN(FQDN.Host)));
            }
        }

        [Fact]
        public void ASkuWithoutFeaturesInTheTableRefusesKvmAndUserConsent()
        {
            // 16: the standard manageability SKU, which the table does not list.
            WithDevice("CIM_SoftwareIdentity", "Sku", "VersionString", "16", () =>
            {
                // The connection is made inside the change, so the SKU it reads is the edited one.
                using (IAMTInstance amt = fixture.Connect())
                {
                    // Both properties throw on access instead of returning an object.
                    Assert.Throws<ManageabilityFeatureNotSupportedException>(() => amt.KVMSetup);
                    Assert.Throws<ManageabilityFeatureNotSupportedException>(() => amt.UserConsent);
                    Assert.Empty(amt.Features);
                    Assert.False(amt.SupportsFeatures(Feature.Power));
                }
            });
        }

        [Fact]
        public void TheHostFqdnIsRefusedBeforeFirmware6()
        {
            // Only the core firmware version is lowered; the SKU stays as it is.
            WithDevice("CIM_SoftwareIdentity", "AMT FW Core Version", "VersionString", "5.2.10", () =>
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    Assert.Throws<ManageabilityFeatureNotSupportedException>(() => amt.GeneralInfo.GetFQDN(FQDN.Host));
                    // The firmware's own FQDN still answers at the older version.
                    Assert.Equal("amt-device.example.test", amt.GeneralInfo.GetFQDN(FQDN.Amt));
                }
            });
        }
    }
}
