using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AmtDevice;
using Intel.Manageability;
using Intel.Manageability.Events;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Interfaces;
using Xunit;

namespace HLAPI.Tests
{
    /// <summary>
    /// The shared DeviceFixture gives every test in this class the same device, so per-test state
    /// has to be reset in the constructor.
    /// </summary>
    public class PETEventsTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public PETEventsTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new instance of the class for each test, so this reset runs before
            // every test.
            DeviceState.Reset(fixture.Device, "AMT_SNMPEventSubscriber", "AMT_PETFilterSetting");
        }

        [Fact]
        public void SubscribeEnumerateCountAndUnsubscribe()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IPETEvents pet = amt.Events.PETEvents;
                // Filter ID 20 and sensor type 15 are what the enumeration below reads back for
                // this subscription.
                pet.Subscribe(new PETSubscription("console.example.test", new Filter(255, 15, 0, 255, 16, 255, 255, 255, 20, 111), "console-1"));
                pet.Subscribe(new PETSubscription("127.0.0.1", (byte)1, SenderIDType.CurrentAddress));

                Assert.Equal(2u, pet.GetNumOfSubscriptions());
                Collection<PETSubscription> subscriptions = pet.EnumerateSubscriptions();
                PETSubscription byFilter = subscriptions.Single(s => s.FilterID == 20);
                Assert.Equal("console.example.test", byFilter.ListenerAddress);
                Assert.Equal("console-1", byFilter.Sender);
                Assert.Equal(15, byFilter.Filter.EventSensorType);
                PETSubscription byID = subscriptions.Single(s => s.FilterID == 1);
                Assert.Equal(SenderIDType.CurrentAddress, byID.SenderIDType);
                Assert.Equal("127.0.0.1", byID.Sender);

                // The host name matches in lower case too; the filter made for it goes with it.
                pet.UnSubscribe(new PETSubscription("console.example.test", (byte)20, "console-1"));
                Assert.Equal(1u, pet.GetNumOfSubscriptions());
                // Unsubscribing also removes filter 20 from the device's model, not just the
                // subscriber.
                Assert.DoesNotContain(fixture.Device.Model.OfClass("AMT_PETFilterSetting"), f => f["PolicyID"] == "20");

                pet.UnSubscribeAll();
                Assert.Equal(0u, pet.GetNumOfSubscriptions());
            }
        }

        [Fact]
        public void RefusedRequestsEndInTheirFailureKinds()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IPETEvents pet = amt.Events.PETEvents;
                // Right after the reset there are no subscribers, and UnSubscribeAll reports that
                // as GeneralError.
                Assert.Equal(PETEventsFailures.GeneralError, Assert.Throws<PETEventsManageabilityException>(() => pet.UnSubscribeAll()).Failure);
                // Policy 40 has no filter on the device, so the subscription is refused before any
                // subscriber exists.
                Assert.Equal(PETEventsFailures.FilterDoesNotExist, Assert.Throws<PETEventsManageabilityException>(
                    () => pet.Subscribe(new PETSubscription("console.example.test", (byte)40, "console-1"))).Failure);
                Assert.Equal(PETEventsFailures.SubscriptionDoesNotExist, Assert.Throws<PETEventsManageabilityException>(
                    () => pet.UnSubscribe(new PETSubscription("console.example.test", (byte)1, "console-1"))).Failure);

                // The device refuses the same listener and filter twice.
                pet.Subscribe(new PETSubscription("console.example.test", (byte)1, "console-1"));
                Assert.Equal(PETEventsFailures.DuplicateSubscription, Assert.Throws<PETEventsManageabilityException>(
                    () => pet.Subscribe(new PETSubscription("CONSOLE.example.test", (byte)1, "console-2"))).Failure);
                // The refused duplicate adds nothing; the count stays at the one accepted
                // subscriber.
                Assert.Equal(1u, pet.GetNumOfSubscriptions());
            }
        }

        [Fact]
        public void AtFourteenSubscribersTheLimitIsReportedAndTheNewFilterIsRemoved()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IPETEvents pet = amt.Events.PETEvents;
                // Fourteen subscribers with distinct host names all use predefined policy 1.
                for (int i = 0; i < 14; i++)
                {
                    pet.Subscribe(new PETSubscription("console" + i + ".example.test", (byte)1, "console"));
                }
                PETEventsManageabilityException e = Assert.Throws<PETEventsManageabilityException>(
                    () => pet.Subscribe(new PETSubscription("console.example.test", new Filter(255, 15, 0, 255, 16, 255, 255, 255, 30, 111), "console")));
                Assert.Equal(PETEventsFailures.SubscribersMaxLimitReached, e.Failure);
                // The refused fifteenth subscription leaves no filter 30 behind.
                Assert.DoesNotContain(fixture.Device.Model.OfClass("AMT_PETFilterSetting"), f => f["PolicyID"] == "30");

                // An unused predefined filter changed for the refused subscription gets its old values back.
                Filter changed = new Filter(255, 15, 0, 255, 16, 255, 255, 255, 30, 111) { PolicyID = 17 };
                Assert.Throws<PETEventsManageabilityException>(() => pet.Subscribe(new PETSubscription("console.example.test", changed, "console")));
                // Policy 17's EventSensorType stays "35", the value from the data files, not the
                // 15 the changed filter carried.
                Assert.Equal("35", fixture.Device.Model.OfClass("AMT_PETFilterSetting").Single(f => f["PolicyID"] == "17")["EventSensorType"]);
            }
        }

        [Fact]
        public void AnUnusedPredefinedFilterThatLogsIsUpdated()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IPETEvents pet = amt.Events.PETEvents;
                pet.Subscribe(new PETSubscription("console.example.test", (byte)1, "console"));
                // The filter of policy 1 logs events; given policy ID 17 (predefined, unused, not a
                // user-defined ID) it replaces that predefined filter's values.
                Filter logged = pet.EnumerateSubscriptions().Single().Filter;
                Assert.True(logged.LogOnEvent);
                logged.PolicyID = 17;
                pet.Subscribe(new PETSubscription("console.example.test", logged, "console"));
                // Policy 17 now has sensor type "5", the value copied from policy 1's filter.
                // Enumeration reports two subscriptions: the first and the one using policy 17.
                Assert.Equal("5", fixture.Device.Model.OfClass("AMT_PETFilterSetting").Single(f => f["PolicyID"] == "17")["EventSensorType"]);
                Assert.Equal(2u, pet.GetNumOfSubscriptions());
            }
        }

        [Fact]
        public void AFilterThatCannotBeReadNamesThePolicyIDOfTheSubscriberLeft()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IPETEvents pet = amt.Events.PETEvents;
                pet.Subscribe(new PETSubscription("console.example.test", (byte)1, "console"));
                Instance broken = fixture.Device.Model.OfClass("AMT_PETFilterSetting").Single(f => f["PolicyID"] == "17");
                // Edits to the model happen under its lock, the same one DeviceState.Reset takes.
                lock (fixture.Device.Model)
                {
                    // Changing the severity of predefined policy 17 is what makes the next
                    // UnSubscribeAll fail. Per the assertions, that failure names policy 1, the
                    // only subscriber's policy.
                    broken["EventSeverity"] = "5";
                }
                // The error names the policy ID of the subscriber whose filter cannot be read.
                PETEventsManageabilityException e = Assert.Throws<PETEventsManageabilityException>(() => pet.UnSubscribeAll());
                Assert.Equal(PETEventsFailures.GeneralError, e.Failure);
                Assert.Contains("policy ID 1", e.Message);
            }
        }
    }

    /// <summary>Puts instances of the device back as its data files have them.</summary>
    internal static class DeviceState
    {
        /// <summary>
        /// Reads the data files into a separate Model, then swaps in only the instances of the
        /// named classes. Instances of every other class keep whatever state earlier tests gave
        /// them.
        /// </summary>
        public static void Reset(Device device, params string[] classes)
        {
            Model fresh = new Model();
            // The Data folder is looked up beside the device's assembly; CodeBase is a URI, so
            // LocalPath turns it into a file path.
            fresh.Load(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Device).Assembly.CodeBase).LocalPath), "Data"));
            lock (device.Model)
            {
                // The removal and re-adding happen under one lock, so the device never holds a
                // half-reset set of instances. The fresh instances end up at the end of the list.
                device.Model.Instances.RemoveAll(i => classes.Contains(i.Class));
                device.Model.Instances.AddRange(fresh.Instances.Where(i => classes.Contains(i.Class)));
            }
        }
    }
}
