/*
 * Tests the WS-Management event subscription calls against a simulated device, comparing what the
 * library reports with the listener instances stored in the device model. xUnit builds a new
 * instance of this class for every test, so the constructor's DeviceState.Reset of the listener
 * and indication filter classes runs before each test. The tests remove filter instances from the
 * model and do not put them back themselves.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using AmtDevice;
using Intel.Manageability;
using Intel.Manageability.Events;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Interfaces;
using Xunit;

namespace HLAPI.Tests
{
    public class WSEventsTests : IClassFixture<DeviceFixture>
    {
        /// <summary>
        /// Device model class holding one instance per subscription. The constructor resets it, and
        /// the first test reads it directly to check the stored credentials and reference
        /// parameters.
        /// </summary>
        private const string Listener = "CIM_ListenerDestinationWSManagement";

        private readonly DeviceFixture fixture;

        public WSEventsTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
            DeviceState.Reset(fixture.Device, Listener, "CIM_IndicationFilter");
        }

        [Fact]
        public void SubscribeWithAndWithoutCredentialsEnumerateCountAndUnsubscribe()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IWSEvents events = amt.Events.WSEvents;
                Subscription presence = new Subscription("http://console.example.test:8080/events", FilterName.ME_Presence, "console-1", DeliveryMode.Push);
                presence.PresenceInterval = 60;
                events.Subscribe(presence);
                XmlDocument parameters = new XmlDocument();
                parameters.LoadXml("<c:Console xmlns:c=\"urn:example:console\">7</c:Console>");
                // The second subscription carries Digest credentials and an XML reference
                // parameter. Its sender is taken from the listener address, so it reads back as
                // 127.0.0.1.
                events.Subscribe(new Subscription("https://127.0.0.1:8443/events", FilterName.All, SenderIDType.CurrentAddress),
                    new DigestAuthentication("listener", "secret"), parameters);

                Assert.Equal(2u, events.GetNumOfSubscriptions());
                Collection<Subscription> subscriptions = events.EnumerateSubscriptions();
                Subscription first = subscriptions.Single(s => s.Filter == FilterName.ME_Presence);
                Assert.Equal("http://console.example.test:8080/events", first.ListenerAddress);
                Assert.Equal("console-1", first.Sender);
                Assert.Equal(DeliveryMode.Push, first.DeliveryMode);
                Assert.Equal(60, first.PresenceInterval);
                Subscription second = subscriptions.Single(s => s.Filter == FilterName.All);
                Assert.Equal("127.0.0.1", second.Sender);
                Instance stored = fixture.Device.Model.OfClass(Listener).Single(s => s["Filter"] == "All");
                Assert.Equal("listener", stored["Username"]);
                // The reference parameter is stored as an embedded element whose local name is
                // Console and whose text is 7.
                Assert.Contains(stored.Values("ReferenceParameters"), v => v.Embedded[0].Name.LocalName == "Console" && v.Embedded[0].Value == "7");
                // supportedFilters follows the filters the device has, here ME_Presence and then
                // All.
                Assert.Equal(new[] { FilterName.ME_Presence, FilterName.All }, events.supportedFilters.ToArray());

                events.UnSubscribe(presence);
                // The original Subscription object is enough to unsubscribe, and afterwards only
                // the All subscription remains.
                Assert.Equal(FilterName.All, events.EnumerateSubscriptions().Single().Filter);
                events.UnSubscribeAll();
                Assert.Equal(0u, events.GetNumOfSubscriptions());
            }
        }

        [Fact]
        public void TheSupportedFiltersAreTheDevicesFilters()
        {
            lock (fixture.Device.Model)
            {
                // Removing the ME_Presence filter before connecting leaves All as the only
                // supported filter, so the list reflects the device's filters.
                fixture.Device.Model.Instances.RemoveAll(i => i.Class == "CIM_IndicationFilter" && i["Name"] == "ME_Presence");
            }
            using (IAMTInstance amt = fixture.Connect())
            {
                Assert.Equal(new[] { FilterName.All }, amt.Events.WSEvents.supportedFilters.ToArray());
            }
        }

        [Fact]
        public void ADuplicateUnknownOrUnservedSubscriptionIsRefused()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IWSEvents events = amt.Events.WSEvents;
                events.Subscribe(new Subscription("http://console.example.test:8080/events", FilterName.All, "console-1"));
                // Same listener (host names ignore case) and filter, or an address over 1024
                // characters: refused before the device.
                WSEventsManageabilityException duplicate = Assert.Throws<WSEventsManageabilityException>(
                    () => events.Subscribe(new Subscription("http://CONSOLE.example.test:8080/events", FilterName.All, "console-2")));
                Assert.Equal(WSEventsFailures.InvalidParameter, duplicate.Failure);
                // The prefix is 33 characters and the path adds 1000, so the address is 1033
                // characters long, above 1024.
                WSEventsManageabilityException tooLong = Assert.Throws<WSEventsManageabilityException>(
                    () => events.Subscribe(new Subscription("http://console.example.test:8080/" + new string('e', 1000), FilterName.All, "console-1")));
                Assert.Equal(WSEventsFailures.InvalidParameter, tooLong.Failure);
                // Neither refused call added a subscription.
                Assert.Equal(1u, events.GetNumOfSubscriptions());

                WSEventsManageabilityException unknown = Assert.Throws<WSEventsManageabilityException>(
                    () => events.UnSubscribe(new Subscription("http://console.example.test:8080/events", FilterName.ME_Presence, "console-1")));
                // Unsubscribing a subscription that was never made fails as GeneralError.
                Assert.Equal(WSEventsFailures.GeneralError, unknown.Failure);

                // A filter the device does not serve: its refusal is a general error.
                lock (fixture.Device.Model)
                {
                    // The filter is removed only after this connection was opened, and the refusal
                    // that follows is a GeneralError.
                    fixture.Device.Model.Instances.RemoveAll(i => i.Class == "CIM_IndicationFilter" && i["Name"] == "ME_Presence");
                }
                WSEventsManageabilityException unserved = Assert.Throws<WSEventsManageabilityException>(
                    () => events.Subscribe(new Subscription("http://console.example.test:8080/events", FilterName.ME_Presence, "console-1")));
                Assert.Equal(WSEventsFailures.GeneralError, unserved.Failure);
                // The failed subscription is not counted; only the first one remains.
                Assert.Equal(1u, events.GetNumOfSubscriptions());
            }
        }
    }
}
