/*
 * Checks that AccessMonitor.ReadLog gathers every audit record the fixture's device holds, even
 * across several device calls, and decodes them. The test checks the event names in their order,
 * the first record's trigger, user, time stamp, host address and extended data, and how the second
 * record reports fields it lacks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Intel.Manageability;
using Intel.Manageability.AccessMonitor;
using Xunit;

namespace HLAPI.Tests
{
    public class AccessMonitorTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public AccessMonitorTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ReadLogDecodesEveryRecordTheDeviceHolds()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // ReadLog also returns an iterator and a reference through out parameters; this
                // test does not check them.
                Guid iterator;
                string reference;
                // The device returns two records a call, so the three records take two calls.
                List<AuditRecord> records = amt.AccessMonitor.ReadLog(out iterator, out reference);

                Assert.Equal(new[] { "SetBootOptions", "ClearEventLog", "RemotePowerAction" }, records.ConvertAll(r => r.EventName));
                AuditRecord first = records[0];
                Assert.Equal(EventTrigger.DigestUser, first.EventTrigger);
                Assert.Equal("admin", first.UserNameOrSID);
                // The record's time stamp must equal this UTC moment exactly.
                Assert.Equal(new DateTime(2026, 1, 5, 8, 0, 0, DateTimeKind.Utc), first.TimeStamp);
                Assert.Equal(IPAddress.Loopback, first.HostName);
                // Extended data is keyed by name; each entry carries a readable value name and its
                // raw bytes.
                Assert.Equal("Boot options set", first.ExtendedData["BootOptionsDescription"].ValueName);
                Assert.Equal(new byte[] { 0 }, first.ExtendedData["BootOptionsDescription"].ValueBytes);

                AuditRecord second = records[1];
                Assert.Equal(EventTrigger.Local, second.EventTrigger);
                Assert.Equal("example.test", second.Domain);
                // A record without a host address gives null rather than an IPAddress.
                Assert.Null(second.HostName);
                // A record without extended data gives an empty collection, not null.
                Assert.Empty(second.ExtendedData);
            }
        }
    }
}
