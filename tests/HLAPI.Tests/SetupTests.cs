/*
 * Tests host-based setup and unprovisioning: setup is refused while the device is provisioned,
 * succeeds after a full unprovision, and replaces the login password, and a second unprovision
 * then fails. Any test that changes provisioning calls Reprovision in a finally block, which
 * writes the admin password and control mode straight into the model, because the fixture's other
 * connections log in with that password. Every read and write of the model here happens under a
 * lock on it.
 */
using AmtDevice;
using HLAPI.Interface;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Xunit;

namespace HLAPI.Tests
{
    public class SetupTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public SetupTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Reads one property of the single instance of a class, under the model's lock so the read
        /// cannot interleave with changes to it.
        /// </summary>
        private string State(string cls, string property)
        {
            lock (fixture.Device.Model)
            {
                return fixture.Device.Model.Find(cls, null)[property];
            }
        }

        /// <summary>Puts the device back in admin control mode with the fixture's admin password.</summary>
        private void Reprovision()
        {
            lock (fixture.Device.Model)
            {
                Model model = fixture.Device.Model;
                // Setup replaced the user's password, so the fixture's password is written back
                // first.
                model.Users[DeviceFixture.User] = DeviceFixture.Password;
                model.Find("IPS_HostBasedSetupService", null)["CurrentControlMode"] = "2";
                model.Find("AMT_SetupAndConfigurationService", null)["ProvisioningState"] = "2";
                model.Find("AMT_SetupAndConfigurationService", null)["ProvisioningMode"] = "1";
            }
        }

        [Fact]
        public void SetupEntersClientControlModeWithTheNewAdminPasswordAndUnprovisionLeavesIt()
        {
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    // While the device is provisioned, Setup is refused with
                    // HostBasedSetupNotSupported, the same failure a device without the service
                    // gives.
                    ManageabilityHostBasedSetupException refused = Assert.Throws<ManageabilityHostBasedSetupException>(() => amt.Config.Setup(DeviceFixture.Secure("N3w-Pa$s")));
                    Assert.Equal(HBPFailures.HostBasedSetupNotSupported, refused.Failure);

                    // A full unprovision sets both the provisioning state and the control mode to
                    // "0", which lets the following Setup succeed.
                    amt.Config.Unprovision(UnprovisionMode.Full);
                    Assert.Equal("0", State("AMT_SetupAndConfigurationService", "ProvisioningState"));
                    Assert.Equal("0", State("IPS_HostBasedSetupService", "CurrentControlMode"));

                    amt.Config.Setup(DeviceFixture.Secure("N3w-Pa$s"));
                    Assert.Equal("1", State("IPS_HostBasedSetupService", "CurrentControlMode"));
                    Assert.Equal("4", State("AMT_SetupAndConfigurationService", "ProvisioningMode"));
                    // The instance now logs in with the new password, which the device checks against the digest it was sent.
                    Assert.Equal("amt-device.example.test", amt.GeneralInfo.GetFQDN(FQDN.Amt));
                    // The fixture's original password no longer logs in, while the new one does;
                    // that extra instance is disposed at once.
                    Assert.ThrowsAny<ManageabilityException>(() => AMTInstanceFactory.CreateEX(fixture.Info()));
                    AMTInstanceFactory.CreateEX(fixture.Info("N3w-Pa$s")).Dispose();

                    amt.Config.Unprovision(UnprovisionMode.Partial);
                    Assert.Equal("0", State("IPS_HostBasedSetupService", "CurrentControlMode"));
                    // After the partial unprovision has left the control mode, a further full
                    // unprovision fails with UnprovisionFailed.
                    ManageabilityHostBasedSetupException again = Assert.Throws<ManageabilityHostBasedSetupException>(() => amt.Config.Unprovision(UnprovisionMode.Full));
                    Assert.Equal(HBPFailures.UnprovisionFailed, again.Failure);
                }
            }
            finally
            {
                Reprovision();
            }
        }

        [Fact]
        public void ASolSessionOpenedAfterSetupLogsInWithTheNewPassword()
        {
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    amt.Config.Unprovision(UnprovisionMode.Full);
                    amt.Config.Setup(DeviceFixture.Secure("N3w-Pa$s"));
                    // The session opened after setup must log in with the new password; the test
                    // passes if starting and stopping it does not throw.
                    amt.RedirectionSOL.StartSOL();
                    amt.RedirectionSOL.StopSOL();
                }
            }
            finally
            {
                Reprovision();
            }
        }

        [Fact]
        public void SetupOnADeviceWithoutHostBasedSetupIsNotSupported()
        {
            // The removed instance is kept so the finally block can add the same object back for
            // the other tests.
            Instance service;
            lock (fixture.Device.Model)
            {
                service = fixture.Device.Model.Find("IPS_HostBasedSetupService", null);
                fixture.Device.Model.Remove(service);
            }
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    ManageabilityHostBasedSetupException e = Assert.Throws<ManageabilityHostBasedSetupException>(() => amt.Config.Setup(DeviceFixture.Secure("N3w-Pa$s")));
                    Assert.Equal(HBPFailures.HostBasedSetupNotSupported, e.Failure);
                }
            }
            finally
            {
                lock (fixture.Device.Model)
                {
                    fixture.Device.Model.Add(service);
                }
            }
        }
    }
}
