/*
 * Exposes WS-Management event subscriptions for one AMT device as a thin pass-through to a
 * WS-Management backed implementation created for each instance. Apart from the order of checks in
 * Subscribe, it adds no validation or exception wrapping of its own, so backend exceptions reach
 * callers unchanged.
 */
using Intel.Manageability.Exceptions;
using System;
using System.Collections.ObjectModel;
using Intel.Manageability.Events;
using HLAPI.Implementation.CimFrameworkSPIImpl;
using Intel.Manageability.Interfaces;
using System.Xml;
using HLAPI.Implementation.InternalSPI;

namespace Intel.Manageability.Impl
{
    internal class WSEventsManager : BaseImpl, IWSEvents
    {
        private HLAPI.Events.WSEvents.IWSEventsInternal wsEventsManager;

        internal WSEventsManager(AMTInstanceManager context) : base(context)
        {
            wsEventsManager = new WSEventsWSMAN(context);
        }


        public void Subscribe(Subscription subscription)
        {
            // Passes null digest credentials and null reference parameters to the full overload.
            Subscribe(subscription, null, null);
        }




        public void Subscribe(Subscription subscription, DigestAuthentication digest, System.Xml.XmlDocument ReferenceParameters)
        {
            // The listener address check and the duplication check run in this order, before the
            // subscribe request.
            wsEventsManager.VlidateLimiteAddress(subscription.ListenerAddress);
            wsEventsManager.validateDuplication(subscription);
            wsEventsManager.Subscribe(subscription,digest,ReferenceParameters);
        }


 

        public void UnSubscribe(Subscription subscription)
        {
            wsEventsManager.UnSubscribe(subscription);
        }

        public void UnSubscribeAll()
        {
            
            wsEventsManager.UnSubscribeAll();
        }

        public Collection<Subscription> EnumerateSubscriptions()
        {
            return wsEventsManager.EnumerateSubscriptions();
        }

        public UInt32 GetNumOfSubscriptions()
        {
            // Counts by enumerating every subscription, so each call costs a full enumeration.
            return (uint)(wsEventsManager.EnumerateSubscriptions()).Count;
        }

        public Collection<FilterName> supportedFilters
        {
            get
            {
                return wsEventsManager.GetSupportedFilters();
            }
        }
    }
}
