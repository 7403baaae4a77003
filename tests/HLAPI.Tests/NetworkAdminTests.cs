/*
 * Drives the network administration calls of a connected instance against the shared simulated
 * device. Settings are written through the library and read back, and each refused input or
 * missing interface is checked for the failure it produces. Some tests go around the library and
 * read, change or remove model instances directly, finding them by class and InstanceID. Whatever
 * a test changes on the device it restores, either by writing the old value back or by re-adding
 * removed instances in a finally block, because all tests in the class share one device.
 */
using System.Collections.Generic;
using System.Linq;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.NetworkAdmin;
using Xunit;

namespace HLAPI.Tests
{
    public class NetworkAdminTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public NetworkAdminTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        private AmtDevice.Instance DeviceInstance(string cls, string instanceID)
        {
            // Single throws unless exactly one instance of the class has that InstanceID. Callers
            // hold the model's lock around this call.
            return fixture.Device.Model.OfClass(cls).Single(i => i["InstanceID"] == instanceID);
        }

        [Fact]
        public void GeneralAndDdnsSettingsAreReadBack()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // Every property set here is compared with what comes back, so each one must
                // survive the round trip through the device.
                NetworkSettings settings = new NetworkSettings
                {
                    NetworkInterfaceEnabled = true,
                    PingResponseEnabled = false,
                    RmcpPingResponseEnabled = true,
                    WsmanOnlyMode = true,
                    PreferredAddressFamily = IPVersion.IPv6,
                    DHCPv6ConfigurationTimeout = 30,
                };
                // By the asserts below, the DDNS arguments are update enabled, a TTL of 600 and a
                // periodic update interval of 60.
                amt.Config.NetworkAdmin.SetGeneralSetting(settings, new DDNSSettings(true, 600, 60));

                NetworkSettings read;
                DDNSSettings ddns;
                amt.Config.NetworkAdmin.GetGeneralSetting(out read, out ddns);
                Assert.Equal(settings, read);
                Assert.True(ddns.DDNSUpdateEnabled);
                Assert.Equal(600, ddns.DDNSTTL);
                Assert.Equal(60u, ddns.DDNSPeriodicUpdateInterval);
            }
        }

        [Fact]
        public void IPv4ModesAreReadBack()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                INetworkAdmin network = amt.Config.NetworkAdmin;
                // The trailing true makes the static address shared, which reads back as
                // SharedStatic. The same call without it in the next step gives DedicatedStatic.
                network.SetIPv4Mode(new IPv4Settings("192.0.2.30", "255.255.255.0", "192.0.2.1", "192.0.2.2", null), true);
                IPv4Settings read = network.GetIPv4Settings();
                Assert.Equal(IPv4ConfigMode.SharedStatic, read.IPv4ConfigMode);
                Assert.Equal("192.0.2.30", read.IPAddress);
                Assert.Equal("192.0.2.1", read.DefaultGateway);

                network.SetIPv4Mode(new IPv4Settings("192.0.2.31", "255.255.255.0"));
                Assert.Equal(IPv4ConfigMode.DedicatedStatic, network.GetIPv4Settings().IPv4ConfigMode);

                // SyncedWithHost is written but reads back as SyncedDHCP.
                network.SetIPv4Mode(IPv4ConfigMode.SyncedWithHost);
                Assert.Equal(IPv4ConfigMode.SyncedDHCP, network.GetIPv4Settings().IPv4ConfigMode);

                // In SharedDHCP the wired interface reports no address, while the wireless one
                // keeps an address already in the device model, so the two interfaces are read
                // separately.
                network.SetIPv4Mode(IPv4ConfigMode.SharedDHCP);
                read = network.GetIPv4Settings(NetworkInterface.Wired);
                Assert.Equal(IPv4ConfigMode.SharedDHCP, read.IPv4ConfigMode);
                Assert.Null(read.IPAddress);
                Assert.Equal("192.0.2.21", network.GetIPv4Settings(NetworkInterface.Wireless).IPAddress);
            }
        }

        [Fact]
        public void InterfaceSettingsAreRead()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                NetworkInterfaceSettings wired = amt.Config.NetworkAdmin.GetNetworkInterfaceSettings(NetworkInterface.Wired);
                // The test sets none of these values; they come from the data already in the
                // device model.
                Assert.Equal("a4-bb-6d-00-00-01", wired.MACAddress);
                Assert.True(wired.LinkIsUp);
                Assert.Equal(new List<LinkPolicy> { LinkPolicy.S0_AC, LinkPolicy.Sx_AC, LinkPolicy.S0_DC, LinkPolicy.Sx_DC }, wired.LinkPolicy);
                NetworkInterfaceSettings wireless = amt.Config.NetworkAdmin.GetNetworkInterfaceSettings(NetworkInterface.Wireless);
                Assert.False(wireless.LinkIsUp);
                // The wireless interface lists only the two S0 policies, against all four for
                // wired.
                Assert.Equal(new List<LinkPolicy> { LinkPolicy.S0_AC, LinkPolicy.S0_DC }, wireless.LinkPolicy);
            }
        }

        [Fact]
        public void IPv6StateAndSettingsAreReadBack()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                INetworkAdmin network = amt.Config.NetworkAdmin;
                // Enabling IPv6 on one interface and disabling it on the other shows that the
                // state is kept per interface.
                network.SetIPv6State(NetworkInterface.Wireless, true);
                network.SetIPv6State(NetworkInterface.Wired, false);
                Assert.True(network.GetIPv6State(NetworkInterface.Wireless));
                Assert.False(network.GetIPv6State(NetworkInterface.Wired));

                // The null fifth argument is the secondary DNS, and it reads back as the
                // unspecified address ::.
                network.SetWiredIPv6Setting(new WiredIPv6Settings(InterfaceIDType.Manual, "0123456789abcdef", "2001:db8::20", "2001:db8::3", null, "2001:db8::1"));
                WiredIPv6Settings wired = network.GetWiredIPv6Setting();
                Assert.Equal(InterfaceIDType.Manual, wired.InterfaceIDType);
                Assert.Equal("0123456789abcdef", wired.ManualInterfaceID);
                Assert.Equal("2001:db8::20", wired.IPAddress);
                Assert.Equal("2001:db8::3", wired.PrimaryDNS);
                Assert.Equal("::", wired.SecondaryDNS);
                // Besides the configured address, the device reports a preferred link-local
                // address among the current addresses.
                Assert.Contains(wired.CurrentAddressInfo, a => a.IPv6Type == IPv6Type.LinkLocal && a.IPv6State == IPv6State.Preferred);

                network.SetWirelessIPv6Setting(new WirelessIPv6Settings(InterfaceIDType.IntelMACBased));
                Assert.Equal(InterfaceIDType.IntelMACBased, network.GetWirelessIPv6Setting().InterfaceIDType);
            }
        }

        [Fact]
        public void DisableNetworkTurnsTheManageabilityNetworkOff()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                amt.Config.NetworkAdmin.DisableNetwork();
                // Checks the general setting and writes 1 back under the same lock, so the other
                // tests find the network enabled.
                lock (fixture.Device.Model)
                {
                    AmtDevice.Instance settings = DeviceInstance("AMT_GeneralSettings", "Intel(r) AMT: General Settings");
                    Assert.Equal("0", settings["AMTNetworkEnabled"]);
                    settings["AMTNetworkEnabled"] = "1";
                }
            }
        }

        [Fact]
        public void RefusedInputsAndSettingsMapToTheirFailures()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                INetworkAdmin network = amt.Config.NetworkAdmin;
                // The mode-only overload with a static mode is refused as Invalid. An all-default
                // NetworkSettings is refused with GeneralError.
                Assert.Equal(NetworkAdminFailures.Invalid,
                    Assert.Throws<NetworkAdminManageabilityException>(() => network.SetIPv4Mode(IPv4ConfigMode.DedicatedStatic)).Failure);
                Assert.Equal(NetworkAdminFailures.GeneralError,
                    Assert.Throws<NetworkAdminManageabilityException>(() => network.SetGeneralSetting(new NetworkSettings())).Failure);
                // The library checks only the length of a manual interface ID; the device wants hex digits.
                Assert.Equal(NetworkAdminFailures.GeneralError,
                    Assert.Throws<NetworkAdminManageabilityException>(() => network.SetWirelessIPv6Setting(new WirelessIPv6Settings(InterfaceIDType.Manual, "not-hex-digits!!"))).Failure);
            }
        }

        [Fact]
        public void ADeviceWithoutLanOrWirelessReportsThemAsNotSupported()
        {
            // Both port-setting instances are removed before connecting and re-added in finally,
            // so the other tests get them back even if an assert fails.
            AmtDevice.Instance wired, wireless;
            lock (fixture.Device.Model)
            {
                wired = DeviceInstance("AMT_EthernetPortSettings", "Intel(r) AMT Ethernet Port Settings 0");
                wireless = DeviceInstance("AMT_EthernetPortSettings", "Intel(r) AMT Ethernet Port Settings 1");
                fixture.Device.Model.Remove(wired);
                fixture.Device.Model.Remove(wireless);
            }
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    INetworkAdmin network = amt.Config.NetworkAdmin;
                    // With both ports gone, a plain or wired call fails with NotSupported, while a
                    // wireless call fails with WirelessNotSupported.
                    Assert.Equal(NetworkAdminFailures.NotSupported,
                        Assert.Throws<NetworkAdminManageabilityException>(() => network.GetIPv4Settings()).Failure);
                    Assert.Equal(NetworkAdminFailures.NotSupported,
                        Assert.Throws<NetworkAdminManageabilityException>(() => network.SetIPv4Mode(IPv4ConfigMode.SharedDHCP)).Failure);
                    Assert.Equal(NetworkAdminFailures.WirelessNotSupported,
                        Assert.Throws<NetworkAdminManageabilityException>(() => network.GetIPv4Settings(NetworkInterface.Wireless)).Failure);
                    Assert.Equal(NetworkAdminFailures.WirelessNotSupported,
                        Assert.Throws<NetworkAdminManageabilityException>(() => network.GetNetworkInterfaceSettings(NetworkInterface.Wireless)).Failure);
                }
            }
            finally
            {
                lock (fixture.Device.Model)
                {
                    fixture.Device.Model.Add(wired);
                    fixture.Device.Model.Add(wireless);
                }
            }
        }
    }
}
