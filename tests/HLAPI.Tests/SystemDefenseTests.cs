/*
 * Exercises the System Defense policy store against a simulated device that xUnit shares across
 * every test of this class, so device state carries from one test to the next. Policies come from
 * NewPolicy and go through the store. Each test checks the result twice: through the library's own
 * read calls, and by counting filter instances straight from the device model with DeviceFilters.
 * Every test that stores policies deletes them before it ends, and the tests expect to start with
 * an empty store. The one test that removes device instances puts them back in a finally block.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using AmtDevice;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.SystemDefense;
using Xunit;

namespace HLAPI.Tests
{
    public class SystemDefenseTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public SystemDefenseTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>A policy with one filter of each kind; the UDP filter goes both ways.</summary>
        internal static Policy NewPolicy(string name, uint precedence)
        {
            // Name and precedence come from the caller so that two policies with identical filters
            // can be stored side by side, as the sharing test does.
            Policy policy = new Policy { Name = name, Precedence = precedence, Timeout = 30 };
            // The receive default filter set here is what the statistics test later finds under
            // the name RX Else Filter.
            policy.RxFilter = new PolicyFilter(true, true, false);
            policy.Filters.Add(new IPFilter
            {
                Name = "lan", Direction = FilterDirection.Incoming, IpVersion = IPVersion.IPv4,
                IPHeaderAddress = HeaderIPAddress.Source, IPAddress = IPAddress.Parse("192.0.2.0"), IPMask = IPAddress.Parse("255.255.255.0")
            });
            policy.Filters.Add(new TCPFilter
            {
                Name = "web", Direction = FilterDirection.Outgoing, IpVersion = IPVersion.IPv4, PortFilterExists = true,
                HeaderPortAddress = HeaderPortAddresses.Destination, Port1 = 80, Port2 = 443, FlagsOn = TCPFlag.SYN
            });
            // The store keeps one filter per direction, so this Both filter is why five filters
            // read back as six; every count of 6 below depends on it being the only two-way
            // filter.
            policy.Filters.Add(new UDPFilter
            {
                Name = "dns", Direction = FilterDirection.Both, IpVersion = IPVersion.IPv4, PortFilterExists = true,
                HeaderPortAddress = HeaderPortAddresses.Both, Port1 = 5353, Port2 = 53
            });
            policy.Filters.Add(new ProtocolFilter { Name = "icmp", Direction = FilterDirection.Incoming, IpVersion = IPVersion.IPv4, ProtocolID = 1 });
            policy.Filters.Add(new EthernetFilter { Name = "arp", Direction = FilterDirection.Incoming, ProtocolID = 0x0806, Profile = FilterType.RateLimit, EventsPerSecond = 10 });
            return policy;
        }

        /// <summary>
        /// Counts filter instances on the device itself, IP-header filters plus 802.1 header
        /// filters, so a test sees what was really written or removed and not what the library
        /// reports; the model is locked while it is read.
        /// </summary>
        private int DeviceFilters()
        {
            lock (fixture.Device.Model)
            {
                return fixture.Device.Model.OfClass("AMT_IPHeadersFilter").Count() + fixture.Device.Model.OfClass("AMT_Hdr8021Filter").Count();
            }
        }

        [Fact]
        public void CapabilitiesAndTheSupportedInterfaceComeFromTheDevice()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // The expected values are what the fixture's device reports: both interfaces, at
                // most 8 policies (the limit the nine-policy test exceeds) and 6 IPv4 transmit
                // filters on the wireless interface.
                Assert.Equal(NetworkInterface.Wired | NetworkInterface.Wireless, amt.SystemDefense.GetSupportedInterface());
                Assert.Equal(8u, amt.SystemDefense.GetGeneralCapabilities().MaxSupportedPolicies);
                Assert.Equal((ushort)6, amt.SystemDefense.GetNetworkInterfaceCapabilities(NetworkInterface.Wireless).IPv4MaxTxFilters);
            }
        }

        [Fact]
        public void APolicyIsStoredReadBackEqualAndDeleted()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IPolicyStore store = amt.SystemDefense.PolicyStore;
                Policy policy = NewPolicy("store", 1);
                store.CreateOrUpdatePolicies(new Collection<Policy> { policy });

                // The Both filter was split in two; a one-flag TCP filter and a rate-limit filter read back as sent.
                Policy read = Assert.Single(store.GetAllPolicies());
                Assert.Equal(6, read.Filters.Count);
                // The == comparison holds although the read policy has six filters and the sent
                // one five, so policy equality treats the split filter as the single one that was
                // sent.
                Assert.True(read == policy);
                Assert.Equal(6, DeviceFilters());

                // Sending it again changes nothing and is refused.
                var e = Assert.Throws<ManageabilitySystemDefenseException>(() => store.CreateOrUpdatePolicies(new Collection<Policy> { NewPolicy("store", 1) }));
                // A freshly built policy with the same name and content is a different object, but
                // it is equal, so the store refuses it with PolicyNotChanged instead of writing it
                // again.
                Assert.Equal(SDFailures.PolicyNotChanged, e.Failure);

                store.DeletePolicy("store");
                Assert.Empty(store.GetAllPolicies());
                // Deleting the only policy also removes its filters from the device, so the count
                // drops from 6 to 0; a second delete of the same name then fails with
                // PolicyNotFound.
                Assert.Equal(0, DeviceFilters());
                e = Assert.Throws<ManageabilitySystemDefenseException>(() => store.DeletePolicy("store"));
                Assert.Equal(SDFailures.PolicyNotFound, e.Failure);
            }
        }

        [Fact]
        public void PoliciesShareEqualFiltersUntilTheLastOneIsDeleted()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IPolicyStore store = amt.SystemDefense.PolicyStore;
                store.CreateOrUpdatePolicies(new Collection<Policy> { NewPolicy("first", 1) });
                store.CreateOrUpdatePolicies(new Collection<Policy> { NewPolicy("second", 2) });
                // Two policies with identical filters leave 6 filter instances on the device, not
                // 12, so equal filters are stored once and shared.
                Assert.Equal(6, DeviceFilters());

                store.DeletePolicy("first");
                Assert.Equal(6, Assert.Single(store.GetAllPolicies()).Filters.Count);
                // After the first policy is deleted, the remaining one still reads back all six
                // filters and the device keeps them; the shared filters go only when no policy is
                // left.
                Assert.Equal(6, DeviceFilters());
                store.DeleteAllPolicies();
                Assert.Equal(0, DeviceFilters());
            }
        }

        [Fact]
        public void TheDeviceLimitsAreEnforcedBeforeAnythingIsWritten()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                Collection<Policy> many = new Collection<Policy>();
                // Nine policies, one more than the limit of 8. Each has its own name and a
                // precedence from 0 to 8, so only the count can cause the refusal.
                for (uint i = 0; i < 9; i++)
                {
                    many.Add(new Policy { Name = "p" + i, Precedence = i });
                }
                var e = Assert.Throws<ManageabilitySystemDefenseException>(() => amt.SystemDefense.PolicyStore.CreateOrUpdatePolicies(many));
                Assert.Equal(SDFailures.AMTCapabilitiesLimitation, e.Failure);
                // The store is still empty, so none of the nine policies was written before the
                // refusal.
                Assert.Empty(amt.SystemDefense.PolicyStore.GetAllPolicies());
            }
        }

        [Fact]
        public void TheUserPolicyOfHigherPrecedenceIsActiveElseTheDefaultPolicy()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IPolicyStore store = amt.SystemDefense.PolicyStore;
                // The user policy has precedence 5 and the default policy 1. The user policy is
                // then enabled on both interfaces, the default one only on the wired interface.
                store.CreateOrUpdatePolicies(new Collection<Policy> { NewPolicy("user", 5), NewPolicy("default", 1) });
                store.EnableDefaultPolicy("default", NetworkInterface.Wired);
                store.EnableUserPolicy("user", NetworkInterface.Wired | NetworkInterface.Wireless);
                EnablingSource source;

                // On the wireless interface only the user policy is enabled. On the wired
                // interface it outranks the default policy, so it is also the active one there,
                // with SystemDefense as its source.
                Assert.Equal("user", store.GetEnabledPolicy(NetworkInterface.Wireless, EnablingSource.SystemDefense).Name);
                Assert.Equal("user", store.GetActivePolicy(NetworkInterface.Wired, out source).Name);
                Assert.Equal(EnablingSource.SystemDefense, source);

                store.DisableUserPolicy(NetworkInterface.Wired);
                // Once the user policy is disabled on the wired interface, the default policy
                // enabled there becomes both the enabled and the active policy.
                Assert.Equal("default", store.GetEnabledPolicy(NetworkInterface.Wired, EnablingSource.SystemDefense).Name);
                Assert.Equal("default", store.GetActivePolicy(NetworkInterface.Wired, out source).Name);

                store.DisableDefaultPolicy(NetworkInterface.Wired);
                Assert.Null(store.GetEnabledPolicy(NetworkInterface.Wired, EnablingSource.SystemDefense));
                // With neither policy enabled, GetEnabledPolicy returns null, while
                // GetActivePolicy throws NoPolicyIsActive.
                var e = Assert.Throws<ManageabilitySystemDefenseException>(() => store.GetActivePolicy(NetworkInterface.Wired, out source));
                Assert.Equal(SDFailures.NoPolicyIsActive, e.Failure);
                store.DeleteAllPolicies();
            }
        }

        [Fact]
        public void StatisticsCountPerFilterOfTheActivePolicyUntilReset()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IPolicyStore store = amt.SystemDefense.PolicyStore;
                Policy policy = NewPolicy("counted", 1);
                store.CreateOrUpdatePolicies(new Collection<Policy> { policy });
                store.EnableUserPolicy("counted", NetworkInterface.Wired);
                // The six stored filters give eight statistics entries; one of the two extra
                // entries is the RX Else Filter looked up below.
                Assert.Equal(8, store.GetStatistics(NetworkInterface.Wired).Count);

                // Traffic on the device: the second filter (the TCP one) matched 7 packets.
                lock (fixture.Device.Model)
                {
                    // The device keeps one statistics instance, and ReadCount holds one value per
                    // filter. The test simulates matched traffic by changing the second value and
                    // writing the whole array back.
                    Instance statistics = fixture.Device.Model.OfClass(SystemDefenseHandlers.StatisticsClass).Single();
                    List<Value> counts = statistics.Values("ReadCount");
                    counts[1] = "7";
                    statistics.Set("ReadCount", counts.ToArray());
                }
                Dictionary<Filter, PolicyStatistics> read = store.GetStatistics(NetworkInterface.Wired);
                Assert.Equal(7u, read[policy.Filters[1]].ReadCount);
                // A newly built DefaultPolicyFilter finds its entry, so the statistics keys
                // compare by content. Its count stays 0 because only the TCP filter's value was
                // changed.
                Assert.Equal(0u, read[new DefaultPolicyFilter("RX Else Filter") { Filter = policy.RxFilter, Direction = FilterDirection.Incoming }].ReadCount);

                store.ResetStatistics(NetworkInterface.Wired);
                // After ResetStatistics the TCP filter's count reads 0 again.
                Assert.Equal(0u, store.GetStatistics(NetworkInterface.Wired)[policy.Filters[1]].ReadCount);
                store.DeleteAllPolicies();
            }
        }

        [Fact]
        public void TheWiredInterfaceOfALanLessDeviceIsNotSupported()
        {
            Instance[] wired;
            lock (fixture.Device.Model)
            {
                // Removes the instances for wired Ethernet port 0 and its settings, so the device
                // looks as if it has no wired LAN; the removed instances are kept in wired so they
                // can be put back.
                wired = fixture.Device.Model.Instances.Where(i => i["DeviceID"] == "Intel(r) AMT Ethernet Port 0" || i["InstanceID"] == "Intel(r) AMT Ethernet Port Settings 0").ToArray();
                fixture.Device.Model.Instances.RemoveAll(wired.Contains);
            }
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    // With the wired port gone, only the wireless interface is reported, and a
                    // request for wired capabilities fails with NotSupported and the message
                    // checked next.
                    Assert.Equal(NetworkInterface.Wireless, amt.SystemDefense.GetSupportedInterface());
                    var e = Assert.Throws<ManageabilitySystemDefenseException>(() => amt.SystemDefense.GetNetworkInterfaceCapabilities(NetworkInterface.Wired));
                    Assert.Equal("Failed to get the wired network interface capabilities.", e.Message);
                    Assert.Equal(SDFailures.NotSupported, e.Failure);
                }
            }
            finally
            {
                lock (fixture.Device.Model)
                {
                    // Restores the removed instances even when an assertion fails, because the
                    // device is shared with the other tests of this class.
                    fixture.Device.Model.Instances.AddRange(wired);
                }
            }
        }
    }
}
