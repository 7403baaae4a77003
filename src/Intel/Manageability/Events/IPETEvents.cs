using System.Collections.ObjectModel;
using Intel.Manageability.Events;

namespace Intel.Manageability.Interfaces
{
    /// <summary>
    /// PET subscriptions. Every method throws PETEventsManageabilityException on failure.
    /// </summary>
    public interface IPETEvents
    {
        /// <summary>
        /// Subscribes a listener, creating or updating the subscription's filter when needed.
        /// </summary>
        void Subscribe(PETSubscription subscription);

        /// <summary>
        /// Removes a subscription and, when nothing else uses it, its filter.
        /// </summary>
        void UnSubscribe(PETSubscription subscription);

        /// <summary>
        /// Removes all subscriptions.
        /// </summary>
        void UnSubscribeAll();

        /// <summary>
        /// Returns the existing subscriptions.
        /// </summary>
        Collection<PETSubscription> EnumerateSubscriptions();

        /// <summary>
        /// Returns the number of existing subscriptions.
        /// </summary>
        uint GetNumOfSubscriptions();
    }
}
