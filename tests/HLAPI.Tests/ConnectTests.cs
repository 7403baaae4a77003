/*
 * Covers connecting: CreateEX through the fixture's forwarder reads the version, FQDN and feature
 * list; a wrong password and the argument-less Create without a local provider both end in a
 * ManageabilityException; a digest master password only works when flagged; and disposal after
 * touching the ACL throws nothing.
 */
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Xunit;

namespace HLAPI.Tests
{
    public class ConnectTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public ConnectTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void CreateEXReadsTheFirmwareVersionAndFqdn()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                Assert.Equal(16, amt.MajorVersion);
                Assert.Equal(1, amt.MinorVersion);
                Assert.Equal("amt-device.example.test", amt.GeneralInfo.GetFQDN(FQDN.Amt));
            }
        }

        [Fact]
        public void FeaturesAndSupportsFeaturesTellTheFeaturesTheDeviceLists()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // Features returns the device's features in this order, and SupportsFeatures is
                // true for a combination of two of them.
                Assert.Equal(new[] { Feature.Power, Feature.HardwareAsset, Feature.Storage, Feature.Redirection }, amt.Features);
                Assert.True(amt.SupportsFeatures(Feature.Power | Feature.Redirection));
            }
        }

        [Fact]
        public void AWrongPasswordEndsInAManageabilityException()
        {
            // ThrowsAny accepts any subclass, so the test does not tie a wrong password to one
            // exception type.
            Assert.ThrowsAny<ManageabilityException>(() => AMTInstanceFactory.CreateEX(fixture.Info("wrong")));
        }

        [Fact]
        public void ADigestMasterPasswordLogsInWithThePasswordDerivedFromTheDevicesRealm()
        {
            // A device of its own, created with a master password instead of a plain one; port 0
            // lets it pick free ports.
            using (AmtDevice.Device device = new AmtDevice.Device(new AmtDevice.DeviceOptions { Port = 0, RedirectionPort = 0, User = DeviceFixture.User, MasterPassword = "M@ster" }))
            {
                device.Start();
                ConnectionInfoEX info = fixture.Info("M@ster");
                // Only the main port is forwarded to this second device.
                info.Forwarder = new ConnectionInfoEX.TcpForwarder { Host = "127.0.0.1", MainPort = device.Port };
                // With this flag the login is expected to succeed using the master password; the
                // same password without it must fail below.
                info.UseDigestMasterPassword = true;
                using (IAMTInstance amt = AMTInstanceFactory.CreateEX(info))
                {
                    Assert.Equal(16, amt.MajorVersion);
                }

                ConnectionInfoEX plain = fixture.Info("M@ster");
                plain.Forwarder = info.Forwarder;
                // Without the flag the master password is refused, so the success above depends on
                // the flag.
                Assert.ThrowsAny<ManageabilityException>(() => AMTInstanceFactory.CreateEX(plain));
            }
        }

        [Fact]
        public void DisposeEndsWithoutAnExceptionAfterTheAclWasUsed()
        {
            // Not in a using block, so Dispose is called directly and Record.Exception captures
            // anything it throws.
            IAMTInstance amt = fixture.Connect();
            Assert.NotNull(amt.Config.ACL);
            Assert.Null(Record.Exception(() => amt.Dispose()));
        }

        [Fact]
        public void CreateWithoutTheLocalWmiProviderEndsInItsManageabilityException()
        {
            // Create with no arguments targets the local machine; the test expects no local
            // provider and checks that the message says so.
            ManageabilityException e = Assert.ThrowsAny<ManageabilityException>(() => AMTInstanceFactory.Create());
            Assert.Contains("WMI provider is installed", e.Message);
        }
    }
}
