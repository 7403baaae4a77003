/*
 * Declares the device operations behind PET events: adding, removing, counting and listing
 * subscriptions, and creating, updating, deleting, listing and looking up alert filters by policy
 * ID, plus a check for too many filters and a call that puts a new filter in an unused one's
 * place.
 */
using System.Collections.ObjectModel;
using Intel.Manageability.Events;

namespace HLAPI.Events.PETEvents
{
    /// <summary>
    /// Device side of PET events: subscribers and alert filters. Every method throws
    /// PETEventsManageabilityException on failure.
    /// </summary>
    internal interface IPETEventsInternal
    {
        /// <summary>
        /// The two flags and oldFilter describe the filter change that goes with this subscription.
        /// </summary>
        void Subscribe(PETSubscription subscription, bool createdFilter, bool updatedFilter, Filter oldFilter);
        bool UnSubscribe(PETSubscription subscription);
        void UnSubscribeAll();
        Collection<PETSubscription> EnumerateSubscriptions();
        uint GetNumOfSubscriptions();
        void CreateFilter(Filter filter);
        void Updatefilter(Filter filter);
        void DeleteFilter(Filter filter);
        Collection<Filter> EnumerateFilters();
        Filter GetFilterByID(uint policyID);
        bool ExistingTooManyFilters();
        void ReplaceUnusedFilterBytheNew(Filter filter);
    }
}
