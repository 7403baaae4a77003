/*
 * Checks power transitions and the power state read from the shared simulated device. It also maps
 * the device's power-state codes, planted directly on the power management association, to the
 * library's PowerState values. The theory edits the association before connecting and sets it to 2
 * again in finally.
 */
using Intel.Manageability;
using Intel.Manageability.Power;
using Xunit;

namespace HLAPI.Tests
{
    public class PowerTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public PowerTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        private AmtDevice.Instance Association
        {
            // The association instance whose PowerState property holds the device's state code. It
            // is read and written without the model's lock.
            get { return fixture.Device.Model.Find("CIM_AssociatedPowerManagementService", null); }
        }

        [Fact]
        public void APowerTransitionChangesThePowerStateReadBack()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                Assert.Equal(PowerState.On, amt.Power.CurrentPowerState);
                // After PowerDown the device holds code 8 and the library reads Off. PowerUp has
                // to come next, because from On the device refuses it, as the next test shows.
                amt.Power.ApplyPowerTransition(PowerTransition.PowerDown);
                Assert.Equal(PowerState.Off, amt.Power.CurrentOSPowerState.PowerState);
                Assert.Equal("8", Association["PowerState"]);
                amt.Power.ApplyPowerTransition(PowerTransition.PowerUp);
                // Reset and PowerCycle are both applied with the host on, and it is still On at
                // the end.
                amt.Power.ApplyPowerTransition(PowerTransition.Reset);
                amt.Power.ApplyPowerTransition(PowerTransition.PowerCycle);
                Assert.Equal(PowerState.On, amt.Power.CurrentPowerState);
            }
        }

        [Fact]
        public void ATransitionTheDeviceDoesNotOfferIsNotAllowedInCurrentState()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // The host starts On, where PowerUp is not offered, and the refusal leaves the
                // state On.
                PowerManagabilityException e = Assert.Throws<PowerManagabilityException>(() => amt.Power.ApplyPowerTransition(PowerTransition.PowerUp));
                Assert.Equal(PowerFailure.NotAllowedInCurrentState, e.Failure);
                Assert.Equal(PowerState.On, amt.Power.CurrentPowerState);
            }
        }

        [Theory]
        [InlineData("4", PowerState.S3)]
        [InlineData("7", PowerState.Hibernate)]
        [InlineData("6", PowerState.Off)]
        [InlineData("12", PowerState.Unexpected)]
        public void TheDevicePowerStateCodesMapToPowerStates(string code, PowerState expected)
        {
            // Each code is planted before connecting. By the data rows, 4 reads as S3, 7 as
            // Hibernate, 6 as Off and 12 as Unexpected.
            Association["PowerState"] = code;
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    Assert.Equal(expected, amt.Power.CurrentPowerState);
                }
            }
            finally
            {
                Association["PowerState"] = "2";
            }
        }
    }
}
