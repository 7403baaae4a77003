/*
 * Runs the authenticator against the fixture's device with the console redirected into a buffer,
 * then checks its boolean result and the printed text: the device's FQDN and firmware version, and
 * a failure reported at certificate-chain verification rather than at signature verification.
 */
using System;
using System.IO;
using HLAPI.AmtAuthenticate;
using Intel.Manageability;
using Xunit;

namespace HLAPI.Tests
{
    public class AuthenticatorTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public AuthenticatorTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AuthenticatePrintsTheDevicesAnswerAndRefusesAChainOfAnotherMaker()
        {
            // The original writer is kept so the finally block can put it back even if connecting
            // or authenticating throws; otherwise later output in the process would keep landing
            // in this test's buffer.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            bool result;
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    result = new Authenticator(amt).Authenticate();
                }
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.False(result);
            Assert.Contains("FQDN: amt-device.example.test", output.ToString());
            Assert.Contains("FW version: 16.1.25.3000", output.ToString());
            Assert.Contains("ODCA certificate chain verification failed.", output.ToString());
            // The device's signature itself checks out: only the chain is refused.
            Assert.DoesNotContain("signature verification failed", output.ToString());
        }
    }
}
