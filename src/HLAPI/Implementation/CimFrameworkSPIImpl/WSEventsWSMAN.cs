using System;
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
    /// WS-Eventing subscriptions over WS-Management. Each subscription is one
    /// CIM_ListenerDestinationWSManagement instance on the device, made with Create, listed with
    /// Enumerate and removed with Delete; the device assigns its Name key. Every error is
    /// rethrown as WSEventsManageabilityException.
    /// </summary>
    internal class WSEventsWSMAN : CimFrameworkBase, IWSEventsInternal
    {
        private const string SUBSCRIPTION_CLASS = "CIM_ListenerDestinationWSManagement";
        private const string SELECTOR_FILTER_DIALECT = "http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter";

        /// <summary>
        /// Longest listener address accepted, in characters.
        /// </summary>
        private const int MAX_LISTENER_ADDRESS_LENGTH = 1024;

        private AMTInstanceManager amt;
        private string machineAddress;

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
        /// and creates the subscription on the device.
        /// </summary>
        public void Subscribe(Subscription subscription, DigestAuthentication digest, XmlDocument referenceParameters)
        {
            try
            {
                subscription.Sender = subscription.SenderString ?? amt.EventManager.PETEventsManager.RetrunSenderFromEnum(subscription.SenderIDType);

                IManagedInstance instance = Connection.NewInstance(SUBSCRIPTION_CLASS);
                instance.SetProperty("Destination", subscription.ListenerAddress);
                instance.SetProperty("FilterName", ((int)subscription.Filter).ToString());
                instance.SetProperty("DeliveryMode", ((int)subscription.DeliveryMode).ToString());
                instance.SetProperty("Sender", subscription.Sender);
                instance.SetProperty("SenderIDPlacing", ((int)subscription.SenderIDPlacing).ToString());
                instance.SetProperty("PresenceInterval", subscription.PresenceInterval.ToString());
                if (digest != null)
                {
                    instance.SetProperty("Username", digest.UserName);
                    instance.SetProperty("Password", digest.Password);
                }
                if (referenceParameters != null)
                {
                    instance.SetProperty("ReferenceParameters", referenceParameters.OuterXml);
                }
                instance.Create();
            }
            catch (Exception ex)
            {
                throw new WSEventsManageabilityException("Failed to subscribe: " + ex.Message, "Subscribe", machineAddress, WSEventsFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Deletes the first subscription with the same listener address and filter.
        /// </summary>
        public void UnSubscribe(Subscription subscription)
        {
            if (subscription == null)
            {
                throw new WSEventsManageabilityException("Cannot unsubscribe a null subscription", "UnSubscribe", machineAddress, WSEventsFailures.InvalidParameter, string.Empty);
            }
            foreach (IManagedInstance existing in EnumerateSubscriptionInstances("UnSubscribe"))
            {
                if (IsSame(existing, subscription))
                {
                    Delete(existing, "UnSubscribe");
                    return;
                }
            }
            throw new WSEventsManageabilityException("Could not find the requested subscription to unsubscribe", "UnSubscribe", machineAddress, WSEventsFailures.GeneralError, string.Empty);
        }

        public void UnSubscribeAll()
        {
            foreach (IManagedInstance existing in EnumerateSubscriptionInstances("UnSubscribeAll"))
            {
                Delete(existing, "UnSubscribeAll");
            }
        }

        public Collection<Subscription> EnumerateSubscriptions()
        {
            Collection<Subscription> subscriptions = new Collection<Subscription>();
            foreach (IManagedInstance existing in EnumerateSubscriptionInstances("EnumerateSubscriptions"))
            {
                try
                {
                    string sender = existing.GetProperty("Sender").ToString();
                    Subscription subscription = new Subscription(existing.GetProperty("Destination").ToString(),
                        (FilterName)int.Parse(existing.GetProperty("FilterName").ToString()),
                        sender,
                        (DeliveryMode)int.Parse(existing.GetProperty("DeliveryMode").ToString()));
                    subscription.Sender = sender;
                    subscription.SenderIDPlacing = (SenderIDPlacing)int.Parse(existing.GetProperty("SenderIDPlacing").ToString());
                    int presenceInterval = int.Parse(existing.GetProperty("PresenceInterval").ToString());
                    // The setter accepts a non-zero interval only for the presence filters, which
                    // are the only ones that were sent with one.
                    if (presenceInterval != 0)
                    {
                        subscription.PresenceInterval = presenceInterval;
                    }
                    subscriptions.Add(subscription);
                }
                catch (Exception ex)
                {
                    throw new WSEventsManageabilityException("Failed to read a subscription: " + ex.Message, "EnumerateSubscriptions", machineAddress, WSEventsFailures.GeneralError, string.Empty, ex);
                }
            }
            return subscriptions;
        }

        /// <summary>
        /// Every FilterName can be subscribed to.
        /// </summary>
        public Collection<FilterName> GetSupportedFilters()
        {
            Collection<FilterName> filters = new Collection<FilterName>();
            foreach (FilterName filter in Enum.GetValues(typeof(FilterName)))
            {
                filters.Add(filter);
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
                throw new WSEventsManageabilityException("Failed to get the subscriptions collection: " + ex.Message, source, machineAddress, WSEventsFailures.GeneralError, "Check the connection with the Intel AMT platform", ex);
            }
            return instances;
        }

        private void Delete(IManagedInstance subscriptionInstance, string source)
        {
            try
            {
                subscriptionInstance.ToReference("Name").Delete();
            }
            catch (Exception ex)
            {
                throw new WSEventsManageabilityException("Failed to delete the subscription: " + ex.Message, source, machineAddress, WSEventsFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Same listener address (ignoring case, as host names are) and same filter.
        /// </summary>
        private static bool IsSame(IManagedInstance subscriptionInstance, Subscription subscription)
        {
            return string.Equals(subscriptionInstance.GetProperty("Destination").ToString(), subscription.ListenerAddress, StringComparison.OrdinalIgnoreCase) &&
                subscriptionInstance.GetProperty("FilterName").ToString() == ((int)subscription.Filter).ToString();
        }
    }
}
