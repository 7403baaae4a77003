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
        public void AWrongPasswordEndsInAManageabilityException()
        {
            Assert.ThrowsAny<ManageabilityException>(() => AMTInstanceFactory.CreateEX(fixture.Info("wrong")));
        }
    }
}
