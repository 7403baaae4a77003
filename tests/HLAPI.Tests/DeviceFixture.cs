using System;
using System.Security;
using Intel.Manageability;
using Xunit;

// The library keeps process-wide state (certificate callback, the native redirection library), so
// the test classes run one after another, each with a device of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HLAPI.Tests
{
    /// <summary>
    /// Starts the stand-in device in-process on a free loopback port; the library reaches it
    /// through ConnectionInfoEX.Forwarder, so no fixed address is used.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        public const string User = "admin";
        public const string Password = "P@ssw0rd";

        public DeviceFixture()
        {
            Device = new AmtDevice.Device(new AmtDevice.DeviceOptions { Port = 0, RedirectionPort = 0, User = User, Password = Password });
            Device.Start();
        }

        public AmtDevice.Device Device { get; }

        public static SecureString Secure(string text)
        {
            SecureString secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }
            return secure;
        }

        public ConnectionInfoEX Info(string password = Password)
        {
            ConnectionInfoEX info = new ConnectionInfoEX("127.0.0.1", User, Secure(password), false, string.Empty,
                ConnectionInfoEX.AuthMethod.Digest, null, null, null, false);
            info.Forwarder = new ConnectionInfoEX.TcpForwarder { Host = "127.0.0.1", MainPort = Device.Port, RedirectPort = Device.RedirectionPort };
            return info;
        }

        public IAMTInstance Connect()
        {
            return AMTInstanceFactory.CreateEX(Info());
        }

        public void Dispose()
        {
            Device.Dispose();
        }
    }
}
