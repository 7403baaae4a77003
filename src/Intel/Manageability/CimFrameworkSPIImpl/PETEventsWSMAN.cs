namespace Intel.Manageability.CimFrameworkSPIImpl
{
    using System;
    using System.Collections.ObjectModel;
    using System.Net;
    using System.Net.Sockets;
    using Exceptions;
    using Impl;
    using Events;
    using Intel.Management.Wsman;

    /// <summary>
    /// WSMAN implementation for PET Events
    /// </summary>
    internal class PETEventsWSMAN : CimFrameworkBase, HLAPI.Events.PETEvents.IPETEventsInternal
    {
        /// <summary>
        /// Max Filters on Intel AMT platforms
        /// </summary>
        private const int MAX_FILTERS = 17;

        /// <summary>
        /// Max subscribers on Intel AMT platforms
        /// </summary>
        private const int MAX_SUBSCRIBERS = 14;

        /// <summary>
        /// Intel AMT Version
        /// </summary>
        private string version;

        /// <summary>
        /// Intel AMT address
        /// </summary>
        private string machineAddress;

        /// <summary>
        /// The AMTInstanceManager object
        /// </summary>
        private AMTInstanceManager amt;

        /// <summary>
        /// Initializes a new instance of the <see cref="PETEventsWSMAN" /> sub-class.
        /// </summary>
        /// <param name="amtInstanceManager">AMTInstanceManager object</param>
        public PETEventsWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.Client = amtInstanceManager.WsManClient;
            this.version = amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString();
            this.machineAddress = amtInstanceManager.WsManConnection.Address;
            this.amt = amtInstanceManager;
            this.Connection = amtInstanceManager.WsManConnection;
        }

        /// <summary>
        /// Creates a PET subscription
        /// </summary>
        /// <param name="subscription">The subscription to be created</param>
        /// <param name="createdFilter">A bool that indicates if the filter was created by the subscription</param>
        /// <param name = "updatedFilter"> A bool the indicates if the filter was updated</param>
        /// <param name="oldFilter">The filter of an updated filter. Relevant only when UpdatedFilter is true</param>
        public void Subscribe(PETSubscription subscription, bool createdFilter, bool updatedFilter, Filter oldFilter)
        {
            // A null subscription is ignored without any error, unlike UnSubscribe, which throws
            // IllegalInput.
            if (null != subscription)
            {
                // For a good objects mapping we need to fill also the specific Subscription's filter ID
                subscription.FilterID = subscription.Filter.PolicyID;
                try
                {
                    this.InitializationSubscription(subscription).Create();
                }
                catch (PETEventsManageabilityException subEx)
                {
                    // Errors raised while building the subscription, such as the IPv6 version
                    // check, keep their Failure and Tip and are only re-tagged with this operation
                    // and address.
                    throw new PETEventsManageabilityException(subEx.Message, "Subscribe", this.machineAddress, subEx.Failure, subEx.Tip, subEx);
                }
                catch (Exception ex)
                {
                    // The subscriber count is read again only after Create has failed. A count of
                    // exactly MAX_SUBSCRIBERS (14) is taken as the cause, and that check runs
                    // before the duplicate test. A duplicate request made when the platform is
                    // full is therefore reported as a limit failure.
                    if (this.GetNumOfSubscriptions() == MAX_SUBSCRIBERS)
                    {
                        throw new PETEventsManageabilityException("Error: Too many subscribers. To create a new subscriber, first delete at least one subscription", "Subscribe", this.machineAddress, PETEventsFailures.SubscribersMaxLimitReached, string.Empty, ex);
                    }

                    // The duplicate case is recognised only by the text "already exists" somewhere
                    // in the full exception string, inner exceptions included. If the message
                    // wording changes, the failure falls through to GeneralError.
                    if (ex.ToString().Contains("already exists"))
                    {
                        throw new PETEventsManageabilityException("Error: Duplicate subscription. Cannot request exactly the same subscription twice", "Subscribe", this.machineAddress, PETEventsFailures.DuplicateSubscription, string.Empty, ex);
                    }

                    throw new PETEventsManageabilityException(ex.Message, "Subscribe", this.machineAddress, PETEventsFailures.GeneralError, string.Empty, ex);
                }
            }
        }

        /// <summary>
        /// Removes a PET subscription
        /// </summary>
        /// <param name="subscription">The subscription to unsubscribe</param>
        /// <returns> Returns a value indicating whether the subscription was deleted </returns>
        public bool UnSubscribe(PETSubscription subscription)
        {
            if (null != subscription)
            {
                IWsmanEnumeration subscribers;
                try
                {
                    subscribers = this.Connection.NewReference("AMT_SNMPEventSubscriber").Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null);
                }
                catch (Exception ex)
                {
                    throw new PETEventsManageabilityException("Failed to get PET subscriptions collection", "UnSubscribe", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
                }

                foreach (IWsmanItem subscriber in subscribers)
                {
                    bool foundSubscription = false;

                    // Find the subscription to remove
                    IManagedReference subscriberReference = subscriber.Object.ToReference("Name CreationClassName");
                    IManagedInstance subscriberObject = subscriberReference.Get();
                    if (subscription.Filter != null)
                    {
                        // Matching needs both the policy ID and the listener address. The address
                        // is compared ignoring case, because the stored AccessInfo keeps the case
                        // the caller gave, while Subscribe upper-cases IPv6 listener addresses
                        // afterwards. Convert.ToByte throws if the stored PolicyID is above 255.
                        if ((Convert.ToByte(subscriberObject.GetProperty("PolicyID").ToString()) == subscription.Filter.PolicyID) && string.Equals(subscriberObject.GetProperty("AccessInfo").ToString(), subscription.ListenerAddress, StringComparison.OrdinalIgnoreCase))
                        {
                            // the filter of the subscription should be a pointer to filter created by PET Events
                            foundSubscription = true;
                        }
                    }
                    else
                    {
                        // Used when the subscription has no Filter object, so the match depends on
                        // FilterID having been filled in, as Subscribe and EnumerateSubscriptions
                        // do.
                        if ((Convert.ToByte(subscriberObject.GetProperty("PolicyID").ToString()) == subscription.FilterID) && string.Equals(subscriberObject.GetProperty("AccessInfo").ToString(), subscription.ListenerAddress, StringComparison.OrdinalIgnoreCase))
                        {
                            // the filter of the subscription is null object and PolicyID is filled with the right value
                            foundSubscription = true;
                        }
                    }

                    // Delete the subscription
                    if (foundSubscription)
                    {
                        try
                        {
                            subscriberReference.Delete();
                            // Only the first matching subscriber is deleted, and the method
                            // returns straight away. It never returns false: it either returns
                            // true or throws.
                            return true;
                        }
                        catch (Exception ex)
                        {
                            throw new PETEventsManageabilityException("Error: Failed to delete the event subscriber", "UnSubscribe", this.machineAddress, PETEventsFailures.GeneralError, string.Empty, ex);
                        }
                    }
                }

                // Reached when the enumeration is empty or nothing matched.
                throw new PETEventsManageabilityException("Could not find the requested subscription to unsubscribe", "UnSubscribe", this.machineAddress, PETEventsFailures.SubscriptionDoesNotExist, string.Empty);
            }

            throw new PETEventsManageabilityException("Could not delete null subscription", "UnSubscribe", this.machineAddress, PETEventsFailures.IllegalInput, string.Empty);
        }

        /// <summary>
        /// Unsubscribe all PET subscriptions
        /// </summary>
        public void UnSubscribeAll()
        {
            bool subscriberDeleted = false;
            IWsmanEnumeration subscribers = null;
            try
            {
                subscribers = this.Connection.NewReference("AMT_SNMPEventSubscriber").Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null);
            }
            catch (Exception ex)
            {
                // A "No route can be determined" failure is treated as having no subscribers.
                // subscribers then stays null and the method ends with the "no subscribers" error
                // rather than a connection error.
                if (!ex.Message.Contains("No route can be determined to reach the destination role"))
                {
                    throw new PETEventsManageabilityException("Failed to get SNMPEventSubscribers Collection", "UnSubscribeAll", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
                }
            }

            // For each subscription delete its filter
            if (subscribers != null)
            {
                foreach (IWsmanItem subscriber in subscribers)
                {
                    IManagedReference subscriberReference = subscriber.Object.ToReference("Name CreationClassName");
                    IManagedInstance subscriberObject = subscriberReference.Get();
                    try
                    {
                        // The filter is looked up before the subscriber is deleted, so the policy
                        // ID is still resolvable. The lookup re-enumerates every filter for each
                        // subscriber. It may return null when the subscriber points to a policy
                        // with no filter.
                        Filter filter = this.GetFilterByID(Convert.ToUInt32(subscriberObject.GetProperty("PolicyID").ToString()));

                        try
                        {
                            // Delete the subscription
                            subscriberReference.Delete();
                            // Set as soon as any single delete succeeds. If every delete fails,
                            // the method still ends by reporting that there are no subscribers.
                            subscriberDeleted = true;

                            // The filter is removed only after its subscriber is gone, and only
                            // when the PET events manager agrees it can be deleted. This keeps
                            // filters that other subscriptions still use.
                            if (this.amt.EventManager.PETEventsManager.CheckIfFilterCanBeDeleted(filter))
                            {
                                this.DeleteFilter(filter);
                            }
                        }
                        catch
                        {
                            // We continue deleting the other filters
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the filter lookup ends up here.
                        throw new PETEventsManageabilityException("Error: Failed to delete subscription with policy ID " + Convert.ToByte(subscriberObject.GetProperty("PolicyID").ToString()).ToString(), "UnSubscribeAll", this.machineAddress, PETEventsFailures.GeneralError, string.Empty, ex);
                    }
                }
            }

            if (!subscriberDeleted)
            {
                throw new PETEventsManageabilityException("There are no subscribers to be deleted", "UnSubscribeAll", this.machineAddress, PETEventsFailures.GeneralError, string.Empty);
            }
        }

        /// <summary>
        /// Enumerate all PET subscriptions
        /// </summary>
        /// <returns>Collection of the PET subscriptions</returns>
        public Collection<PETSubscription> EnumerateSubscriptions()
        {
            // Connection to AMT_SNMPEventSubscriber
            IManagedReference subscribersCollection = this.Connection.NewReference("AMT_SNMPEventSubscriber");
            IWsmanEnumeration subscribersEnumerator = null;

            // Enumeration of all subscriptions
            try
            {
                subscribersEnumerator = subscribersCollection.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null);
            }
            catch (Exception ex)
            {
                // An unreachable destination role gives an empty collection instead of an error.
                // GetNumOfSubscriptions does the same and returns 0.
                if (!ex.Message.Contains("No route can be determined to reach the destination role"))
                {
                    throw new PETEventsManageabilityException("Error: Failed to get the subscriptions collection", "EnumerateSubscriptions", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
                }
            }

            // Preparation of the subscriptions array
            Collection<PETSubscription> subscriptionArray = new Collection<PETSubscription>();

            // Data of each subscription
            if (subscribersEnumerator != null)
            {
                foreach (IWsmanItem subscriber in subscribersEnumerator)
                {
                    // Reading from Intel AMT platform
                    IManagedInstance subscriberObject = subscriber.Object;
                    // A subscriber whose policy ID has no matching filter is still listed. It is
                    // built from the raw policy ID in the else branch, with Filter left unset.
                    Filter filter = this.GetFilterByID(Convert.ToUInt32(subscriberObject.GetProperty("PolicyID").ToString()));

                    // Checking which senderID type is set
                    SenderIDType senderIDType = this.amt.EventManager.PETEventsManager.GetSenderIDType(subscriberObject.GetProperty("CommunityString").ToString());
                    PETSubscription subscriptionObject;
                    if (filter != null)
                    {
                        // Getting information to create a new PETSubscription object
                        if (senderIDType != SenderIDType.None)
                        {
                            subscriptionObject = new PETSubscription(subscriberObject.GetProperty("AccessInfo").ToString(), filter, senderIDType);
                        }
                        else
                        {
                            subscriptionObject = new PETSubscription(subscriberObject.GetProperty("AccessInfo").ToString(), filter, subscriberObject.GetProperty("CommunityString").ToString());
                        }

                        // For a good objects mapping we need to fill also the specific Subscription's filter ID
                        subscriptionObject.FilterID = filter.PolicyID;
                    }
                    else
                    {
                        // Getting information to create a new PETSubscription object
                        if (senderIDType != SenderIDType.None)
                        {
                            subscriptionObject = new PETSubscription(subscriberObject.GetProperty("AccessInfo").ToString(), Convert.ToByte(subscriberObject.GetProperty("PolicyID").ToString()), senderIDType);
                        }
                        else
                        {
                            subscriptionObject = new PETSubscription(subscriberObject.GetProperty("AccessInfo").ToString(), Convert.ToByte(subscriberObject.GetProperty("PolicyID").ToString()), subscriberObject.GetProperty("CommunityString").ToString());
                        }
                    }

                    // Setting the Sender property
                    subscriptionObject = this.amt.EventManager.PETEventsManager.SetSender(subscriptionObject);

                    // Adding the object to subscriptions array for further return value
                    subscriptionArray.Add(subscriptionObject);
                }
            }

            return subscriptionArray;
        }

        /// <summary>
        /// Gets the Number Of Subscriptions on Intel AMT platform
        /// </summary>
        /// <returns>Number Of Subscriptions</returns>
        public uint GetNumOfSubscriptions()
        {
            // Connection to AMT_SNMPEventSubscriber
            IManagedReference subscribersCollection = this.Connection.NewReference("AMT_SNMPEventSubscriber");
            IWsmanEnumeration subscribersEnumerator = null;

            // Enumeration of all subscriptions
            try
            {
                subscribersEnumerator = subscribersCollection.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("No route can be determined to reach the destination role"))
                {
                    return 0;
                }
                else
                {
                    // The operation name here is "EnumerateSubscriptions", not this method's name,
                    // so error reports from both methods look the same.
                    throw new PETEventsManageabilityException("Error: Failed to get the subscriptions collection", "EnumerateSubscriptions", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
                }
            }

            // iterating
            uint subscribersCounter = 0;
            // The enumeration is walked only to count the items; the items themselves are
            // discarded.
            while (subscribersEnumerator.HasNext)
            {
                subscribersEnumerator.Next();
                subscribersCounter++;
            }

            return subscribersCounter;
        }

        /// <summary>
        /// Creates a PET filter.
        /// </summary>
        /// <param name="filter">The filter that should be created</param>
        public void CreateFilter(Filter filter)
        {
            // A null filter is ignored without any error.
            if (null != filter)
            {
                // Getting the object and setting the properties
                IManagedInstance PETFilterSettingsObject = this.Connection.NewInstance("AMT_PETFilterSetting");
                // InitializePETFilterSettings fills in all required properties, including
                // InstanceID "N/A". The platform assigns the real values.
                PETFilterSettingsObject = InitializePETFilterSettings(PETFilterSettingsObject, filter);

                try
                {
                    PETFilterSettingsObject.Create();
                }
                catch (Exception ex)
                {
                    throw new PETEventsManageabilityException("Error: Failed to create a filter. Ensure the parameters are valid", "CreateFilter", this.machineAddress, PETEventsFailures.GeneralError, string.Empty, ex);
                }
            }
        }

        /// <summary>
        /// Updates a filter
        /// </summary>
        /// <param name="filter">The filter to be updated</param>
        public void Updatefilter(Filter filter)
        {
            // Preparation of the filters array
            Collection<IManagedInstance> filterCollection;

            try
            {
                filterCollection = this.EnumeratePetFilterSettings();
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Failed to get filters collection", "Updatefilter", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }

            // Updating singe the filter that the user requested to update
            foreach (IManagedInstance filterObject in filterCollection)
            {
                // The reference is keyed on InstanceID alone, so the Put or Delete reaches exactly
                // the enumerated instance.
                IManagedReference filterSettingsReference = filterObject.ToReference("InstanceID");
                // The comparison uses the stored PolicyID narrowed to a byte. Updatefilter throws
                // NullReferenceException on a null filter once any filter exists.
                if (Convert.ToByte(filterObject.GetProperty("PolicyID").ToString()) == filter.PolicyID)
                {
                    IManagedInstance PETFilterSettingsObject = InitializePETFilterSettings(filterObject, filter);
                    try
                    {
                        filterSettingsReference.Put(PETFilterSettingsObject);
                        // Only the first filter with a matching policy ID is updated. If none
                        // matches, the method returns quietly, unlike DeleteFilter, which throws.
                        return;
                    }
                    catch (Exception ex)
                    {
                        throw new PETEventsManageabilityException("filter with policy ID " + Convert.ToByte(filterObject.GetProperty("PolicyID").ToString()).ToString() + " cannot be updated", "Updatefilter", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a filter
        /// </summary>
        /// <param name="filter">The filter that should be deletetd</param>
        public void DeleteFilter(Filter filter)
        {
            // Preparation of the filters array
            Collection<IManagedInstance> filterCollection;

            try
            {
                filterCollection = this.EnumeratePetFilterSettings();
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Failed to get filters collection", "DeleteFilter", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }

            // Deleting singe the filter that the user requested to delete
            foreach (IManagedInstance filterObject in filterCollection)
            {
                IManagedReference filterSettingsReference = filterObject.ToReference("InstanceID");
                if (Convert.ToByte(filterObject.GetProperty("PolicyID").ToString()) == filter.PolicyID)
                {
                    try
                    {
                        filterSettingsReference.Delete();
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Access-denied errors are picked out by the text "AccessDenied" in the
                        // full exception string and get their own failure code.
                        if (ex.ToString().Contains("AccessDenied"))
                        {
                            throw new PETEventsManageabilityException("filter with policy ID " + filter.PolicyID.ToString() + " could not be deleted", "DeleteFilter", this.machineAddress, PETEventsFailures.AccessDenied, string.Empty, ex);
                        }

                        throw new PETEventsManageabilityException("Error: Failed to delete the filter", "DeleteFilter", this.machineAddress, PETEventsFailures.GeneralError, string.Empty, ex);
                    }
                }
            }

            // Reached when no filter has the requested policy ID, including when the platform has
            // no filters.
            throw new PETEventsManageabilityException("Could not find the filter to be deleted", "DeleteFilter", this.machineAddress, PETEventsFailures.GeneralError, string.Empty);
        }

        /// <summary>
        /// Enumerate the PET filters 
        /// </summary>
        /// <returns>Collection of the PET filters </returns>
        public Collection<Filter> EnumerateFilters()
        {
            // Errors propagate as the PETEventsManageabilityException thrown inside
            // EnumeratePetFilterSettings, tagged with "EnumerateFilters".
            Collection<IManagedInstance> filtersPetSettingCollection = this.EnumeratePetFilterSettings();

            // Preparation of the filters array
            Collection<Filter> filtersCollection = new Collection<Filter>();

            // Getting the filters data
            foreach (IManagedInstance filterObject in filtersPetSettingCollection)
            {
                Filter filter = InitializeFilter(filterObject);

                // Adding the new created filter to the filters collection for further return value
                filtersCollection.Add(filter);
            }

            return filtersCollection;
        }

        /// <summary>
        /// Gets the number of the filters created by PET-Events
        /// </summary>
        /// <returns>Number of filters</returns>
        public int GetNumOfFilters()
        {
            // Preparation of the filters array
            Collection<IManagedInstance> filterCollection;

            try
            {
                filterCollection = this.EnumeratePetFilterSettings();
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Failed to get filters collection", "GetNumOfFilters", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }

            return filterCollection.Count;
        }

        /// <summary>
        /// Gets a filter on correspondence to a given policy ID 
        /// </summary>
        /// <param name="policyID">The policy ID to be matched</param>
        /// <returns>A filter that matched the policyID. NULL in a case where there is no filter that matches the policyID</returns>
        public Filter GetFilterByID(uint policyID)
        {
            Collection<Filter> filterCollection;
            try
            {
                filterCollection = this.EnumerateFilters();
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Failed to get filters collection", "GetFilterByID", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }

            // Searching the relevant filter 
            foreach (Filter filter in filterCollection)
            {
                // The first filter whose policy ID equals the given value wins. Because stored IDs
                // pass through Convert.ToByte, a policyID above 255 never matches and null is
                // returned.
                if (filter.PolicyID == policyID)
                {
                    return filter;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks if the Intel AMT platform has MAX_FILTERS (=17) filters
        /// </summary>
        /// <returns>A bool value that indicates whether there are MAX_FILTERS filters or not</returns>
        public bool ExistingTooManyFilters()
        {
            // Only an exact count of MAX_FILTERS (17) returns true. Any other count, higher or
            // lower, returns false.
            if (this.GetNumOfFilters() == MAX_FILTERS)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries create a filter by replacing an existing filter that it not registered to the log and is unused by other subscribers
        /// </summary>
        /// <param name="filter">The filter to be created</param>
        public void ReplaceUnusedFilterBytheNew(Filter filter)
        {
            // Preparation of the filters array
            Collection<IManagedInstance> allPetFilters;

            try
            {
                allPetFilters = this.EnumeratePetFilterSettings();
            }
            catch (Exception ex)
            {
                // The operation is tagged "CreateFilter" because callers use this method as the
                // fallback path for filter creation.
                throw new PETEventsManageabilityException("Failed to get filters collection", "CreateFilter", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }

            // Updating singe the filter in a case that the filter is unused and not reistered to the log, or in a case the filter is unused and register to AMT filters (policy Id from 1 to 17)
            foreach (IManagedInstance filterObject in allPetFilters)
            {
                IManagedReference filterSettingsReference = filterObject.ToReference("InstanceID");
                // Policy ID 134 is never chosen for replacement; every other filter can be
                // overwritten if it passes the checks below.
                if (Convert.ToByte(filterObject.GetProperty("PolicyID").ToString()) != 134)
                {
                    bool isUsed = this.amt.EventManager.PETEventsManager.CheckIfFilterUsedByOther(Convert.ToUInt32(filterObject.GetProperty("PolicyID").ToString()));
                    // A filter qualifies when no other subscriber uses it and either it does not
                    // log events, or it logs events but its policy ID is between 1 and 17
                    // inclusive. A logging filter with ID 0 or 18 and up is kept, so its log
                    // registration is not lost.
                    if ((!isUsed && !Convert.ToBoolean(filterObject.GetProperty("LogOnEvent").ToString())) ||
                        (!isUsed && Convert.ToBoolean(filterObject.GetProperty("LogOnEvent").ToString()) && (Convert.ToByte(filterObject.GetProperty("PolicyID").ToString()) > 0) && (Convert.ToByte(filterObject.GetProperty("PolicyID").ToString()) < 18)))
                    {
                        // The chosen filter keeps its InstanceID from the enumerated object, and
                        // all other settings, policy ID included, are overwritten with the new
                        // filter's values. The replacement is a Put on the existing instance, not
                        // a delete followed by a create.
                        IManagedInstance PETFilterSettingsObject = InitializePETFilterSettings(filterObject, filter);
                        try
                        {
                            filterSettingsReference.Put(PETFilterSettingsObject);
                            // Only the first filter that qualifies is replaced. Enumeration order
                            // decides which filter that is.
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Any Put failure here is reported as AccessDenied, whatever its
                            // actual cause.
                            throw new PETEventsManageabilityException("Filter with policy ID " + Convert.ToByte(filterObject.GetProperty("PolicyID").ToString()).ToString() + " cannot be replaced", "CreateFilter", this.machineAddress, PETEventsFailures.AccessDenied, string.Empty, ex);
                        }
                    }
                }
            }

            // Reached only when no filter qualified, including when the platform holds no filters
            // at all. The failure is reported as FiltersMaxLimitReached.
            throw new PETEventsManageabilityException("All filters that can be created are used by some subscribers or registered to the log. To create a new filter, first delete at least one subscriber or unregister a filter from the log", "CreateFilter", this.machineAddress, PETEventsFailures.FiltersMaxLimitReached, string.Empty);
        }

        #region privates

        /// <summary>
        /// Enumerate all the AMT_PETFilterSetting that were created by PET-Events
        /// </summary>
        /// <returns>Collection holds all the AMT_PETFilterSetting objects</returns>
        private Collection<IManagedInstance> EnumeratePetFilterSettings()
        {
            Collection<IManagedInstance> filterCollection = new Collection<IManagedInstance>();

            try
            {
                // Enumeration of the filters that had been created
                IManagedReference petFilterSettingsRef = this.Connection.NewReference("AMT_PETFilterSetting");

                // Every filter setting on the platform is collected, not only those this class
                // created, despite the summary's wording.
                IWsmanEnumeration petFilterSettings = petFilterSettingsRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null);

                foreach (IWsmanItem itr in petFilterSettings)
                {
                    filterCollection.Add(itr.Object);
                }
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Error: Failed to get the PET filters collection", "EnumerateFilters", this.machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }

            return filterCollection;
        }

        /// <summary>
        /// Initialize a subscription's required fields before creating a subscription in Intel AMT platform
        /// </summary>
        /// <param name="subscription">The subscription to be initialized</param>
        /// <returns>A reference to the initialized subscription</returns>
        private IManagedInstance InitializationSubscription(PETSubscription subscription)
        {
            // Creating a managed instance of SNMPEventSubscriber type
            IManagedInstance subscriberInstance = this.Connection.NewInstance("AMT_SNMPEventSubscriber");
            // These key properties are filled with the placeholder "N/A"; only the fields below
            // carry the subscription's data.
            subscriberInstance.SetProperty("SystemCreationClassName", "N/A");
            subscriberInstance.SetProperty("SystemName", "N/A");
            subscriberInstance.SetProperty("CreationClassName", "N/A");
            subscriberInstance.SetProperty("Name", "N/A");

            // Filling the details of the Platform to which the events should be sent
            subscriberInstance.SetProperty("AccessInfo", subscription.ListenerAddress.ToString());
            // The PolicyID stored is FilterID, which Subscribe sets from Filter.PolicyID
            // beforehand. Calling this method directly without it would store whatever FilterID
            // already holds.
            subscriberInstance.SetProperty("PolicyID", subscription.FilterID.ToString());
            subscriberInstance.SetProperty("CommunityString", subscription.Sender.ToString());

            // Infoformat of IPv6 address
            IPAddress ipAddr;
            // Host names and IPv4 addresses skip this block and are sent without an InfoFormat.
            if (IPAddress.TryParse(subscription.ListenerAddress, out ipAddr) && ipAddr.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Check if the Intel AMT version is greater than 6.0 so that supports IPv6
                if (Utils.Utils.CompareVersions(this.version, "6.0") >= 0)
                {
                    subscriberInstance.SetProperty("InfoFormat", "4"); // Indicates that sent as IPv6 address
                    // The caller's subscription is rewritten to the normalised upper-case IPv6
                    // form. UnSubscribe compares addresses ignoring case, so either form matches.
                    subscription.ListenerAddress = ipAddr.ToString().ToUpper();
                }
                else
                {
                    // Thrown before anything is sent, so no subscriber instance is created on an
                    // older platform.
                    throw new PETEventsManageabilityException("Intel AMT " + this.version + " does not support IPv6", "InitializationSubscription", this.machineAddress, PETEventsFailures.IPv6DoesNotSupported, string.Empty);
                }
            }

            return subscriberInstance;
        }

        /// <summary>
        /// Initializes a filter relevant data from the AMT_PETFilterSettings type to an equivalent object in HLAPI domain
        /// </summary>
        /// <param name="PETFilterSettingsObject">Object to be initialized</param>
        /// <returns>An equivalent filter in HLAPI domain</returns>
        private static Filter InitializeFilter(IManagedInstance PETFilterSettingsObject)
        {
            // Every numeric field must fit in a byte, or Convert.ToByte throws and the whole
            // enumeration fails. The three trailing flags are fixed values set here and are never
            // read from the platform.
            Filter filter = new Filter(Convert.ToByte(PETFilterSettingsObject.GetProperty("DeviceAddress").ToString()), Convert.ToByte(PETFilterSettingsObject.GetProperty("EventSensorType").ToString()), Convert.ToByte(PETFilterSettingsObject.GetProperty("EventOffset").ToString()), Convert.ToByte(PETFilterSettingsObject.GetProperty("EventSourceType").ToString()), Convert.ToByte(PETFilterSettingsObject.GetProperty("EventSeverity").ToString()), Convert.ToByte(PETFilterSettingsObject.GetProperty("SensorNumber").ToString()), Convert.ToByte(PETFilterSettingsObject.GetProperty("Entity").ToString()), Convert.ToByte(PETFilterSettingsObject.GetProperty("EntityInstance").ToString()), Convert.ToByte(PETFilterSettingsObject.GetProperty("PolicyID").ToString()), Convert.ToByte(PETFilterSettingsObject.GetProperty("EventType").ToString()), true, false, true);
            // LogOnEvent is read separately because it is not one of the constructor arguments.
            filter.LogOnEvent = Convert.ToBoolean(PETFilterSettingsObject.GetProperty("LogOnEvent").ToString());

            return filter;
        }

        /// <summary>
        /// Initializes a PET Filter Settings with requires settings and data
        /// </summary>
        /// <param name="PETFilterSettingsObject">The object to be initialized</param>
        /// <param name="filter">The filter that holds the settings and data</param>
        /// <returns>An initialized PET Filter Settings object</returns>
        private static IManagedInstance InitializePETFilterSettings(IManagedInstance PETFilterSettingsObject, Filter filter)
        {
            PETFilterSettingsObject.SetProperty("DeviceAddress", filter.DeviceAddress.ToString());
            PETFilterSettingsObject.SetProperty("EventSensorType", filter.EventSensorType.ToString());
            PETFilterSettingsObject.SetProperty("EventType", filter.EventType.ToString());
            PETFilterSettingsObject.SetProperty("EventOffset", filter.EventOffset.ToString());
            PETFilterSettingsObject.SetProperty("EventSourceType", filter.EventSourceType.ToString());
            PETFilterSettingsObject.SetProperty("EventSeverity", filter.EventSeverity.ToString());
            PETFilterSettingsObject.SetProperty("SensorNumber", filter.SensorNumber.ToString());
            PETFilterSettingsObject.SetProperty("Entity", filter.Entity.ToString());
            PETFilterSettingsObject.SetProperty("EntityInstance", filter.EntityInstance.ToString());
            PETFilterSettingsObject.SetProperty("PolicyID", filter.PolicyID.ToString());
            // Booleans are written as lower-case "true" or "false" strings, the same form
            // Convert.ToBoolean reads back.
            PETFilterSettingsObject.SetProperty("LogOnEvent", filter.LogOnEvent ? "true" : "false");
            PETFilterSettingsObject.SetProperty("ElementName", "N/A");
            // EnableFilter and SendAlert are always forced on, and OEMFilter always off, so an
            // update or replacement resets any other values the platform held.
            PETFilterSettingsObject.SetProperty("EnableFilter", "true");
            PETFilterSettingsObject.SetProperty("InstanceID", "N/A");
            PETFilterSettingsObject.SetProperty("OEMFilter", "false");
            PETFilterSettingsObject.SetProperty("SendAlert", "true");

            return PETFilterSettingsObject;
        }

        #endregion
    }
}
