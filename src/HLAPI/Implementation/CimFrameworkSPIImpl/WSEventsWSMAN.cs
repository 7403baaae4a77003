/*
 * Every operation on existing subscriptions first fetches the whole list through
 * EnumerateSubscriptionInstances. It matches entries with IsSame (listener address ignoring case,
 * filter name exactly) and removes them through the private Unsubscribe. Subscribe encodes the
 * sender as a reference parameter, the delivery mode as a URI suffix and the presence interval as
 * an xsd:duration, and EnumerateSubscriptions decodes the same three back. Subscribe checks
 * neither the address length nor duplicates; the two separate validation methods do that. The only
 * state is the client, connection and address taken at construction, and the address names the
 * machine in each thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using HLAPI.Events.WSEvents;
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Events;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;

namespace HLAPI.Implementation.CimFrameworkSPIImpl
{
    /// <summary>
    /// WS-Eventing subscriptions over WS-Management. A subscription is a WS-Eventing Subscribe to
    /// the CIM_IndicationFilter named after its FilterName; the device keeps it as a
    /// CIM_ListenerDestinationWSManagement instance (listed with Enumerate) and removes it on
    /// Unsubscribe. The sender goes as the SenderID reference parameter, the presence interval as
    /// heartbeats (seconds). Every error is rethrown as WSEventsManageabilityException.
    /// </summary>
    internal class WSEventsWSMAN : CimFrameworkBase, IWSEventsInternal
    {
        private const string SUBSCRIPTION_CLASS = "CIM_ListenerDestinationWSManagement";
        private const string FILTER_CLASS = "CIM_IndicationFilter";
        /// <summary>
        /// Passed with a null filter when enumerating, so every subscription instance is listed.
        /// </summary>
        private const string SELECTOR_FILTER_DIALECT = "http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter";
        /// <summary>
        /// A delivery mode is sent as this namespace plus "/" plus the DeliveryMode name.
        /// </summary>
        private const string WSMAN_NS = "http://schemas.dmtf.org/wbem/wsman/1/wsman";
        /// <summary>
        /// Local name of the reference parameter that carries the sender; EnumerateSubscriptions
        /// finds it by this name alone, whatever its namespace.
        /// </summary>
        private const string SENDER_ID = "SenderID";
        private const string SENDER_NS = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ListenerDestinationWSManagement";

        /// <summary>
        /// Longest listener address accepted, in characters.
        /// </summary>
        private const int MAX_LISTENER_ADDRESS_LENGTH = 1024;

        /// <summary>
        /// Used only to reach the PET events manager, for the sender of a subscription that has no
        /// free text.
        /// </summary>
        private AMTInstanceManager amt;
        /// <summary>
        /// Copied from the connection once; every exception reports it as the machine.
        /// </summary>
        private string machineAddress;

        /// <summary>
        /// Client and Connection are set on the base class, and every device call below goes
        /// through them.
        /// </summary>
        public WSEventsWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.amt = amtInstanceManager;
            this.Client = amtInstanceManager.WsManClient;
            this.Connection = amtInstanceManager.WsManConnection;
            this.machineAddress = amtInstanceManager.WsManConnection.Address;
        }

        /// <summary>
        /// The address itself is checked by Subscription; this only limits its length.
        /// </summary>
        public void VlidateLimiteAddress(string listenerAddress)
        {
            // A null address fails here too; exactly 1024 characters still passes, while 1025
            // fails with InvalidParameter.
            if (listenerAddress == null || listenerAddress.Length > MAX_LISTENER_ADDRESS_LENGTH)
            {
                throw new WSEventsManageabilityException("The listener address must be at most " + MAX_LISTENER_ADDRESS_LENGTH + " characters long", "Subscribe", machineAddress, WSEventsFailures.InvalidParameter, string.Empty);
            }
        }

        /// <summary>
        /// A subscription with the same listener address and filter must not exist yet.
        /// </summary>
        public void validateDuplication(Subscription subscription)
        {
            // Fetches all subscriptions on each call; the first match throws, and an empty list
            // passes.
            foreach (IManagedInstance existing in EnumerateSubscriptionInstances("Subscribe"))
            {
                if (IsSame(existing, subscription))
                {
                    throw new WSEventsManageabilityException("A subscription with the same listener address and filter already exists", "Subscribe", machineAddress, WSEventsFailures.InvalidParameter, "Unsubscribe the existing subscription first");
                }
            }
        }

        /// <summary>
        /// Sets the subscription's Sender (its free text, else the value of its sender ID type)
        /// and subscribes the listener; the caller's reference parameters (the document's root
        /// element) follow the sender's.
        /// </summary>
        public void Subscribe(Subscription subscription, DigestAuthentication digest, XmlDocument referenceParameters)
        {
            try
            {
                // This writes Sender on the caller's object before the device call, so it stays
                // set even when the subscribe below fails.
                subscription.Sender = subscription.SenderString ?? amt.EventManager.PETEventsManager.RetrunSenderFromEnum(subscription.SenderIDType);

                IManagedReference filter = Connection.NewReference(FILTER_CLASS);
                // The filter is selected by the FilterName's enum name, the same text that
                // GetSupportedFilters and IsSame compare.
                filter.AddSelector("Name", subscription.Filter.ToString());
                XmlDocument doc = new XmlDocument();
                // The sender element comes first among the reference parameters, ahead of anything
                // the caller passes.
                XmlElement sender = doc.CreateElement("h", SENDER_ID, SENDER_NS);
                sender.InnerText = subscription.Sender;
                List<XmlElement> parameters = new List<XmlElement> { sender };
                // Only the root element is added; a null or empty document adds nothing.
                if (referenceParameters != null && referenceParameters.DocumentElement != null)
                {
                    parameters.Add(referenceParameters.DocumentElement);
                }
                // Zero sends no heartbeats. Otherwise the seconds become an xsd:duration, for
                // example 90 gives PT1M30S, which EnumerateSubscriptions turns back into 90.
                string heartbeats = subscription.PresenceInterval == 0 ? null : XmlConvert.ToString(TimeSpan.FromSeconds(subscription.PresenceInterval));
                // Without digest authentication, a null user name and password are passed.
                filter.Subscribe(WSMAN_NS + "/" + subscription.DeliveryMode, subscription.ListenerAddress, parameters, heartbeats,
                    digest == null ? null : digest.UserName, digest == null ? null : digest.Password);
            }
            catch (Exception ex)
            {
                // Wraps every failure, including the sender look-up, as GeneralError with the
                // original as the inner exception.
                throw new WSEventsManageabilityException("Failed to subscribe: " + ex.Message, "Subscribe", machineAddress, WSEventsFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Unsubscribes the first subscription with the same listener address and filter.
        /// </summary>
        public void UnSubscribe(Subscription subscription)
        {
            if (subscription == null)
            {
                throw new WSEventsManageabilityException("Cannot unsubscribe a null subscription", "UnSubscribe", machineAddress, WSEventsFailures.InvalidParameter, string.Empty);
            }
            // Only the first match is removed; if two entries match, the other remains.
            foreach (IManagedInstance existing in EnumerateSubscriptionInstances("UnSubscribe"))
            {
                if (IsSame(existing, subscription))
                {
                    Unsubscribe(existing, "UnSubscribe");
                    return;
                }
            }
            // Reached when nothing matches, including on an empty list.
            throw new WSEventsManageabilityException("Could not find the requested subscription to unsubscribe", "UnSubscribe", machineAddress, WSEventsFailures.GeneralError, string.Empty);
        }

        public void UnSubscribeAll()
        {
            // Entries are removed in enumeration order. The first failure throws, leaving the
            // earlier ones removed and the later ones in place.
            foreach (IManagedInstance existing in EnumerateSubscriptionInstances("UnSubscribeAll"))
            {
                Unsubscribe(existing, "UnSubscribeAll");
            }
        }

        public Collection<Subscription> EnumerateSubscriptions()
        {
            Collection<Subscription> subscriptions = new Collection<Subscription>();
            foreach (IManagedInstance existing in EnumerateSubscriptionInstances("EnumerateSubscriptions"))
            {
                try
                {
                    string sender = string.Empty;
                    // If several SenderID parameters exist, the last one wins; with none, the
                    // sender is an empty string.
                    foreach (IWsmanItem parameter in existing.GetProperty("ReferenceParameters"))
                    {
                        if (parameter.Object.SimpleName == SENDER_ID)
                        {
                            sender = parameter.Object.Text;
                        }
                    }
                    // Only the text after the last '/' is parsed as the DeliveryMode; with no '/',
                    // LastIndexOf gives -1 and the whole string is used.
                    string mode = existing.GetProperty("DeliveryMode").ToString();
                    // Enum.Parse throws for a Filter or DeliveryMode value not named in the enums,
                    // and the catch below turns that into a failure of the whole listing.
                    Subscription subscription = new Subscription(existing.GetProperty("Destination").ToString(),
                        (FilterName)Enum.Parse(typeof(FilterName), existing.GetProperty("Filter").ToString()),
                        sender,
                        (DeliveryMode)Enum.Parse(typeof(DeliveryMode), mode.Substring(mode.LastIndexOf('/') + 1)));
                    subscription.Sender = sender;
                    // The setter accepts heartbeats only for the presence filters, which are the
                    // only ones that were sent with them.
                    IWsmanItem heartbeats = existing.GetProperty("Heartbeats");
                    if (!heartbeats.IsNull)
                    {
                        // The cast drops fractional seconds, for example PT1.5S gives 1.
                        subscription.PresenceInterval = (int)XmlConvert.ToTimeSpan(heartbeats.ToString()).TotalSeconds;
                    }
                    subscriptions.Add(subscription);
                }
                catch (Exception ex)
                {
                    // One unreadable entry aborts the listing, and the entries already read are
                    // discarded.
                    throw new WSEventsManageabilityException("Failed to read a subscription: " + ex.Message, "EnumerateSubscriptions", machineAddress, WSEventsFailures.GeneralError, string.Empty, ex);
                }
            }
            return subscriptions;
        }

        /// <summary>
        /// The FilterNames whose CIM_IndicationFilter the device has.
        /// </summary>
        public Collection<FilterName> GetSupportedFilters()
        {
            Collection<FilterName> filters = new Collection<FilterName>();
            List<string> names = new List<string>();
            try
            {
                // All names are read inside the try, so a device failure throws before any
                // matching.
                foreach (IWsmanItem item in Connection.NewReference(FILTER_CLASS).Enumerate())
                {
                    names.Add(item.Object.GetProperty("Name").ToString());
                }
            }
            catch (Exception ex)
            {
                throw new WSEventsManageabilityException("Failed to get the supported filters: " + ex.Message, "GetSupportedFilters", machineAddress, WSEventsFailures.GeneralError, string.Empty, ex);
            }
            // Results follow the order of FilterName's values, not the device's order. Names that
            // match no value are skipped, and the matching is case-sensitive.
            foreach (FilterName filter in Enum.GetValues(typeof(FilterName)))
            {
                if (names.Contains(filter.ToString()))
                {
                    filters.Add(filter);
                }
            }
            return filters;
        }

        private Collection<IManagedInstance> EnumerateSubscriptionInstances(string source)
        {
            Collection<IManagedInstance> instances = new Collection<IManagedInstance>();
            try
            {
                foreach (IWsmanItem item in Connection.NewReference(SUBSCRIPTION_CLASS).Enumerate(SELECTOR_FILTER_DIALECT, null))
                {
                    instances.Add(item.Object);
                }
            }
            catch (Exception ex)
            {
                // The source carries the public method's name, so the exception names the caller's
                // operation.
                throw new WSEventsManageabilityException("Failed to get the subscriptions collection: " + ex.Message, source, machineAddress, WSEventsFailures.GeneralError, "Check the connection with the Intel AMT platform", ex);
            }
            return instances;
        }

        /// <summary>
        /// Unsubscribes one enumerated instance and reports any failure as GeneralError under the
        /// caller's source name.
        /// </summary>
        private void Unsubscribe(IManagedInstance subscriptionInstance, string source)
        {
            try
            {
                subscriptionInstance.ToReference("Name").Unsubscribe();
            }
            catch (Exception ex)
            {
                throw new WSEventsManageabilityException("Failed to unsubscribe: " + ex.Message, source, machineAddress, WSEventsFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Same listener address (ignoring case, as host names are) and same filter.
        /// </summary>
        private static bool IsSame(IManagedInstance subscriptionInstance, Subscription subscription)
        {
            // Addresses that differ only in letter case match. Filter names compare by exact
            // ordinal text, the stored Filter property against the enum name.
            return string.Equals(subscriptionInstance.GetProperty("Destination").ToString(), subscription.ListenerAddress, StringComparison.OrdinalIgnoreCase) &&
                subscriptionInstance.GetProperty("Filter").ToString() == subscription.Filter.ToString();
        }
    }
}
