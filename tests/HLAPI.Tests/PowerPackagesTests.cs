/*
 * Checks that the power package and inactivity timeout written through the library are read back
 * from the shared simulated device. It also covers how the write behaves on a host whose Dedicated
 * value is changed, and what a reading fails with when the scheme's GUID is replaced. Set wraps
 * each write in one PowerPackageDetails, and Scheme finds a power-scheme instance in the model by
 * InstanceID. Device values that a test alters are put back in a finally block.
 */
using System.Linq;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.PowerPackages;
using Xunit;

namespace HLAPI.Tests
{
    public class PowerPackagesTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public PowerPackagesTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        private static void Set(IAMTInstance amt, SupportedSetPowerPackage package, uint timeout)
        {
            amt.PowerPackages.SetPowerPackage(new PowerPackageDetails { PowerPackage = package, InactivityTimeout = timeout });
        }

        private AmtDevice.Instance Scheme(string instanceId)
        {
            return fixture.Device.Model.OfClass("AMT_SystemPowerScheme").Single(s => s["InstanceID"] == instanceId);
        }

        [Fact]
        public void ASetPowerPackageIsReadBack()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // A package that is set comes back as the matching value of the get enumeration,
                // with the timeout unchanged.
                Set(amt, SupportedSetPowerPackage.MeIsActiveOnlyInS0, 120);
                LegacyPowerPackageDetails details = amt.PowerPackages.GetPowerPackage();
                Assert.Equal(SupportedGetPowerPackages.MeIsActiveOnlyInS0, details.PowerPackage);
                Assert.Equal(120u, details.InactivityTimeout);

                // A timeout of 0 is sent as 65535.
                Set(amt, SupportedSetPowerPackage.MeIsActiveInS0CanWakeS3S4S5, 0);
                details = amt.PowerPackages.GetPowerPackage();
                Assert.Equal(SupportedGetPowerPackages.MeIsActiveInS0CanWakeS3S4S5, details.PowerPackage);
                Assert.Equal(65535u, details.InactivityTimeout);
            }
        }

        [Fact]
        public void OnAMobilePlatformNoDesktopSchemeIsSetButTheTimeoutIs()
        {
            AmtDevice.Instance host = fixture.Device.Model.OfClass("CIM_ComputerSystem").Single(s => s["Name"] == "ManagedSystem");
            using (IAMTInstance amt = fixture.Connect())
            {
                // A known package is set first, so the later read can show whether the package
                // changed.
                Set(amt, SupportedSetPowerPackage.MeIsActiveInS0CanWakeS3S4S5, 60);
                // Dedicated is changed to 2 only for the one write and put back to 32 in finally.
                host["Dedicated"] = "2";
                try
                {
                    Set(amt, SupportedSetPowerPackage.MeIsActiveOnlyInS0, 300);
                }
                finally
                {
                    host["Dedicated"] = "32";
                }
                // The read after restoring shows the package from the first call, while the
                // timeout is the new 300.
                LegacyPowerPackageDetails details = amt.PowerPackages.GetPowerPackage();
                Assert.Equal(SupportedGetPowerPackages.MeIsActiveInS0CanWakeS3S4S5, details.PowerPackage);
                Assert.Equal(300u, details.InactivityTimeout);
            }
        }

        [Fact]
        public void ASchemeGuidNoPackageListsIsAGeneralError()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                Set(amt, SupportedSetPowerPackage.MeIsActiveOnlyInS0, 60);
                AmtDevice.Instance scheme = Scheme("Intel(r) AMT: Power Scheme 0");
                string guid = scheme["SchemeGUID"];
                // Giving scheme 0 this GUID makes the reading fail with GeneralError. The saved
                // GUID is written back in finally.
                scheme["SchemeGUID"] = "AAAAAAAAAAAAAAAAAAAAAA==";
                try
                {
                    PowerPackagesManageabilityException e = Assert.Throws<PowerPackagesManageabilityException>(() => amt.PowerPackages.GetPowerPackage());
                    Assert.Equal(PowerPackagesFailures.GeneralError, e.Failure);
                }
                finally
                {
                    scheme["SchemeGUID"] = guid;
                }
            }
        }
    }
}
