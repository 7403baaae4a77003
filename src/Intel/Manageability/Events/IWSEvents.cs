using System.Collections.ObjectModel;
using System.Xml;
using Intel.Manageability.Events;

namespace Intel.Manageability.Interfaces
{
    /// <summary>
    /// WS-Eventing subscriptions.
    /// </summary>
    public interface IWSEvents
    {
        /// <summary>
        /// Subscribes a listener.
        /// </summary>
        void Subscribe(Subscription subscription);

        /// <summary>
        /// Subscribes a listener that requires digest authentication, sending the given reference
        /// parameters with every event.
        /// </summary>
        void Subscribe(Subscription subscription, DigestAuthentication digest, XmlDocument ReferenceParameters);

        /// <summary>
        /// Removes a subscription.
        /// </summary>
        void UnSubscribe(Subscription subscription);

        /// <summary>
        /// Removes all subscriptions.
        /// </summary>
        void UnSubscribeAll();

        /// <summary>
        /// Returns the existing subscriptions.
        /// </summary>
        Collection<Subscription> EnumerateSubscriptions();

        /// <summary>
        /// Returns the number of existing subscriptions.
        /// </summary>
        uint GetNumOfSubscriptions();

        /// <summary>
        /// The filters a subscription can use.
        /// </summary>
        Collection<FilterName> supportedFilters { get; }
    }
}
