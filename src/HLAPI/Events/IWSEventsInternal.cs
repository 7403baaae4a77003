/*
 * Subscription calls that WSEventsWSMAN implements. Two checks run apart from Subscribe: the
 * address length and a duplicate listener with the same filter. The rest subscribe, remove one or
 * all subscriptions, list them, and list the supported filters.
 */
using System.Collections.ObjectModel;
using System.Xml;
using Intel.Manageability.Events;

namespace HLAPI.Events.WSEvents
{
    /// <summary>
    /// Device side of WS-Eventing subscriptions. Every method throws
    /// WSEventsManageabilityException on failure.
    /// </summary>
    internal interface IWSEventsInternal
    {
        void VlidateLimiteAddress(string listenerAddress);
        void validateDuplication(Subscription subscription);
        void Subscribe(Subscription subscription, DigestAuthentication digest, XmlDocument referenceParameters);
        void UnSubscribe(Subscription subscription);
        void UnSubscribeAll();
        Collection<Subscription> EnumerateSubscriptions();
        Collection<FilterName> GetSupportedFilters();
    }
}
