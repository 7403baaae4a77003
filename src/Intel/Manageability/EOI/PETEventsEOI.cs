/*
 * Manages PET alert subscriptions and event filters on an Intel AMT device through its event
 * manager SOAP service. Subscription calls go one of two ways, chosen by comparing the device
 * version string with "2.5": the general alert calls at or above it, and the older alert calls
 * below it. The public subscription methods list raw handles with GetSubscriptionsHandles, turn
 * each handle into a PETSubscription with GetSubscription, and cancel by handle. The filter
 * methods first reload the shared filtersHandles and filtersNum fields through GetFiltersHandles
 * and then index them. InitializationFilter converts a Filter into the wire EventFilterType, and
 * failing service statuses become PETEventsManageabilityException, usually wrapped again with the
 * calling method's name.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Text;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Events;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.Utils;
using NetworkAdministrationInterface;
using EventManagerInterface;
using System.Net.Sockets;

namespace Intel.Manageability.EOI
{
    /// <summary>
    /// Implements the internal PET events contract for one device. It owns the two SOAP service
    /// proxies made in the constructor and releases them in Dispose.
    /// </summary>
    class PETEventsEOI : HLAPI.Events.PETEvents.IPETEventsInternal, IDisposable
    {
        /// <summary>
        /// Bit 0x80 of the filter's FilterConfiguration byte. InitializationFilter always sets it.
        /// </summary>
        private const int ENABLE_FILTER = 128;
        /// <summary>
        /// Bit 0x01 of the filter's FilterAction byte. InitializationFilter sets it on every filter
        /// it builds.
        /// </summary>
        private const int SEND_ALERT = 1;
        /// <summary>
        /// Bit 0x80 of FilterAction. It has the same value as ENABLE_FILTER but lives in a
        /// different byte, and GetFilter tests it to fill Filter.LogOnEvent.
        /// </summary>
        private const int LOG_ON_EVENT = 128;
        /// <summary>
        /// Filter count that ExistingTooManyFilters treats as full on versions below "2.6".
        /// </summary>
        private const int EARLIER_MAX_FILTERS = 16;
        /// <summary>
        /// Filter count that ExistingTooManyFilters treats as full on versions "2.6" and above.
        /// </summary>
        private const int LATER_MAX_FILTERS = 17;

        /// <summary>
        /// Both services are initialized against the same ConnectionInfoEX. The version is built as
        /// "major.minor", so major 6 and minor 0 give "6.0", the form later compared with "2.5",
        /// "2.6" and "6.0".
        /// </summary>
        public PETEventsEOI(AMTInstanceManager amtInstanceManager)
        {
            networkAdministrationService = new NetworkAdministrationService();
            HLAPI.General.SOAPConnection.SOAPServiceInit(networkAdministrationService, amtInstanceManager.ConnectionInfoEX);
            eventManagerService = new EventManagerService();
            HLAPI.General.SOAPConnection.SOAPServiceInit(eventManagerService, amtInstanceManager.ConnectionInfoEX);

            // Cached once here. Every version branch in the class reads this string instead of
            // asking the instance manager again.
            version = amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString();
            // Used only to label the exceptions thrown by this class.
            machineAddress = amtInstanceManager.WsManConnection.Address;
            // Kept so the code can reach amt.EventManager.PETEventsManager for sender-type
            // mapping, SetSender and the filter-usage checks.
            amt = amtInstanceManager;
        }

        #region "Methods"

        #region "Subscription"

        /// <summary>
        /// A null subscription returns without doing anything. On success no handle is returned or
        /// stored: the subscription handle stays local, and later calls find subscriptions again by
        /// enumerating.
        /// </summary>
        public void Subscribe(PETSubscription subscription, bool createdFilter, bool updatedFilter, Filter oldFilter)
        {
            if (null != subscription)
            {
                uint subscriptionHandle = 0;
                PT_STATUS status;
                // Versions at "2.5" or above use the general alert subscription, which wraps an
                // SNMP item holding the address and the community string.
                if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
                {
                    AlertSubscriptionGeneralType alertGeneralSubscription = new AlertSubscriptionGeneralType();
                    alertGeneralSubscription.PolicyID = subscription.Filter.PolicyID;
                    AlertSubscriptionSNMPType alertSNMPSubscription = new AlertSubscriptionSNMPType();
                    alertSNMPSubscription.Address = new NodeAddressType();
                    //check if Listener Address is valid
                    IPAddress ipAddress;
                    // Only a parsable address gets an address-family element name. An unparsable
                    // string is still sent below as the raw Item text.
                    if (IPAddress.TryParse(subscription.ListenerAddress, out ipAddress))
                    {
                        // Any parsed address that is not IPv4 is handled as IPv6.
                        if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            alertSNMPSubscription.Address.ItemElementName = ItemChoiceType.IPv4Address;
                        }
                        else
                        {
                            // IPv6 listeners are rejected before anything is sent when the version
                            // is below "6.0".
                            if (Utils.Utils.CompareVersions(version, "6.0") < 0) //IPv6 is not supported in earlier versions than 6.0
                                throw new PETEventsManageabilityException("Intel(r) AMT " + version + " does not support IPv6",
                                    "Subscribe", machineAddress, PETEventsFailures.IPv6DoesNotSupported, String.Empty);
                            alertSNMPSubscription.Address.ItemElementName = ItemChoiceType.IPv6Address;
                        }
                    }
                    alertSNMPSubscription.Address.Item = subscription.ListenerAddress;
                    // An empty or null Sender leaves CommunityString unset on the SNMP item
                    // instead of sending an empty value.
                    if (!String.IsNullOrEmpty(subscription.Sender))
                    {
                        alertSNMPSubscription.CommunityString = subscription.Sender;
                    }
                    alertGeneralSubscription.Item = alertSNMPSubscription;
                    status = (PT_STATUS)this.eventManagerService.
                        SubscribeForGeneralAlert(alertGeneralSubscription,
                        out subscriptionHandle);
                    // DUPLICATE and MAX_LIMIT_REACHED map to their own failure codes. Every other
                    // non-success status becomes GeneralError with the status in the message.
                    if (status != PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        if (status == PT_STATUS.PT_STATUS_DUPLICATE)
                            throw new PETEventsManageabilityException(
                                "Error: Duplicate subscription. Cannot request exactly the same subscription twice",
                                "Subscribe", machineAddress, PETEventsFailures.DuplicateSubscription, String.Empty);
                        else if (status == PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED)
                            throw new PETEventsManageabilityException(
                                "Error: Too many subscribers. To create a new subscriber, first delete at least one subscription",
                                "Subscribe", machineAddress, PETEventsFailures.SubscribersMaxLimitReached, String.Empty);
                        else
                            throw new PETEventsManageabilityException("Failed to create a subscription for the filter. PT_STATUS = " + status.ToString(),
                                "Subscribe", machineAddress, PETEventsFailures.GeneralError, String.Empty);
                    }
                }
                else
                {
                    // The older path accepts only IPv4. A string that does not parse skips the
                    // whole block, so the method returns without subscribing or throwing.
                    IPAddress ipAddress;
                    if (IPAddress.TryParse(subscription.ListenerAddress, out ipAddress))
                    {
                        if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            AlertSubscriptionType AlertSubscription = new AlertSubscriptionType();
                            AlertSubscription.AlertSubscriptionPolicyID = subscription.Filter.PolicyID;
                            // The address is parsed a second time here, and the four bytes come
                            // out in written order.
                            byte[] addressBytes = IPAddress.Parse(subscription.ListenerAddress).GetAddressBytes();
                            AlertSubscription.DestinationAddress = (uint)((addressBytes[0] << 24) + (addressBytes[1] << 16)
                                + (addressBytes[2] << 8) + addressBytes[3]); //parse to in & change to network bytes order
                            // SetAlertCommunityString takes no subscription handle, so the sender
                            // is written as a device-wide value before subscribing.
                            // GetSubscription reads that single value back for every older-style
                            // subscription.
                            SetCommunityString(subscription.Sender);
                            status = (PT_STATUS)this.eventManagerService.SubscribeForAlert(AlertSubscription, out subscriptionHandle);
                            if (status != PT_STATUS.PT_STATUS_SUCCESS)
                            {
                                if (status == PT_STATUS.PT_STATUS_DUPLICATE)
                                    throw new PETEventsManageabilityException("Error: Duplicate subscription. Cannot request exactly the same subscription twice",
                                      "Subscribe", machineAddress, PETEventsFailures.DuplicateSubscription, String.Empty);
                                else if (status == PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED)
                                    throw new PETEventsManageabilityException("Error: Too many subscribers. To create a new subscriber, first delete at least one subscription",
                                      "Subscribe", machineAddress, PETEventsFailures.SubscribersMaxLimitReached, String.Empty);
                                else
                                    throw new PETEventsManageabilityException("Failed to create a subscription for the filter. PT_STATUS = " + status.ToString(),
                                      "Subscribe", machineAddress, PETEventsFailures.GeneralError, String.Empty);
                            }
                        }
                        else
                            throw new PETEventsManageabilityException("Intel(r) AMT " + version + " does not support IPv6", "Subscribe", machineAddress, PETEventsFailures.IPv6DoesNotSupported, String.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when a matching device subscription is cancelled and throws in every other
        /// case, so false is never returned. It throws for a null input, when no subscribers exist,
        /// when no match is found, and when the cancel fails.
        /// </summary>
        public bool UnSubscribe(PETSubscription subscription)
        {
            if (null != subscription)
            {
                //handle Listener Address with IPv6 format
                IPAddress ipAddress;
                if ((IPAddress.TryParse(subscription.ListenerAddress, out ipAddress)) && (ipAddress.AddressFamily == AddressFamily.InterNetworkV6))
                {
                    // The caller's object is changed in place: an IPv6 listener address is
                    // rewritten to its canonical text form in upper case.
                    subscription.ListenerAddress = ipAddress.ToString().ToUpper();
                }

                // Every device subscription is read one at a time. GetSubscription returns null
                // for SOAP-type entries, which it cancels itself, and those entries are skipped.
                uint[] handles = GetSubscriptionsHandles();
                for (int i = 0; i < handles.Length; i++)
                {
                    PETSubscription subscriptionToCheckWith = GetSubscription(handles[i]);
                    if (subscriptionToCheckWith != null)
                    {
                        // When the device's sender text maps to a SenderIDType, the candidate is
                        // rebuilt with the typed constructor before the comparison. The rebuild
                        // uses FilterID when it is non-zero and the Filter object otherwise.
                        SenderIDType idType = amt.EventManager.PETEventsManager.GetSenderIDType(subscriptionToCheckWith.Sender);
                        if (idType != SenderIDType.None)
                        {
                            if (subscriptionToCheckWith.FilterID != 0)
                                subscriptionToCheckWith = new PETSubscription(subscriptionToCheckWith.ListenerAddress, subscriptionToCheckWith.FilterID, idType);
                            else
                                subscriptionToCheckWith = new PETSubscription(subscriptionToCheckWith.ListenerAddress, subscriptionToCheckWith.Filter, idType);
                        }
                        if (subscriptionToCheckWith == subscription)
                        {
                            try
                            {
                                // Cancels by the handle found in this enumeration. The handle
                                // array is not re-read, so the loop index stays tied to this
                                // snapshot.
                                UnSubscribe(handles[i]);
                                if (subscription.Filter != null)
                                {
                                    // Copies the device's filter handle into the caller's Filter,
                                    // so a later DeleteFilter on that object targets the right
                                    // device filter.
                                    subscription.Filter.handle = subscriptionToCheckWith.Filter.handle;
                                }
                                return true;
                            }
                            catch (PETEventsManageabilityException manageabilityExcption)
                            {
                                // Keeps the inner failure code and tip but replaces the message
                                // and method name.
                                throw new PETEventsManageabilityException("Error: Failed to delete the event subscriber",
                                    "UnSubscribe", machineAddress, manageabilityExcption.Failure, manageabilityExcption.Tip, manageabilityExcption);
                            }
                        }
                    }
                }

                // The handle count tells the two outcomes apart. No subscribers at all gives
                // GeneralError, while a non-empty list with no match gives
                // SubscriptionDoesNotExist.
                if (handles.Length == 0)
                    throw new PETEventsManageabilityException("There is no subscriber to be deleted",
                        "UnSubscribe", machineAddress, PETEventsFailures.GeneralError, String.Empty);
                else
                    throw new PETEventsManageabilityException("Could not find the requested subscription to unsubscribe",
                        "UnSubscribe", machineAddress, PETEventsFailures.SubscriptionDoesNotExist, String.Empty);
            }
            else
                throw new PETEventsManageabilityException("Could not delete null subscription",
                    "UnSubscribe", machineAddress, PETEventsFailures.IllegalInput, String.Empty);
        }

        /// <summary>
        /// Cancels each subscription and deletes its filter when PETEventsManager allows it. The
        /// first failure stops the loop, so the earlier handles stay cancelled and the later ones
        /// stay untouched.
        /// </summary>
        public void UnSubscribeAll()
        {
            uint[] handles = GetSubscriptionsHandles();
            for (int i = 0; i < handles.Length; i++)
            {
                PETSubscription subscription = GetSubscription(handles[i]);
                if (subscription != null)
                {
                    try
                    {
                        UnSubscribe(handles[i]);

                        // The filter is checked only after its subscription is cancelled, so this
                        // subscription no longer counts as a user of the filter.
                        if (amt.EventManager.PETEventsManager.CheckIfFilterCanBeDeleted(subscription.Filter))
                            DeleteFilter(subscription.Filter);
                    }
                    catch (PETEventsManageabilityException ex)
                    {
                        throw ex;
                    }
                }
            }
            // This check runs after the loop, so an empty device throws even though there was
            // nothing to do.
            if (handles.Length == 0)
                throw new PETEventsManageabilityException("There are no subscribers to be deleted",
                    "UnSubscribeAll", machineAddress, Exceptions.PETEventsFailures.GeneralError, String.Empty);
        }

        /// <summary>
        /// Builds a fresh collection of subscriptions. Entries for which GetSubscription returns
        /// null are left out, so the count can be lower than GetNumOfSubscriptions.
        /// </summary>
        public System.Collections.ObjectModel.Collection<Intel.Manageability.Events.PETSubscription> EnumerateSubscriptions()
        {
            uint[] handles;
            try
            {
                handles = GetSubscriptionsHandles();
            }
            catch (PETEventsManageabilityException failure)
            {
                throw new PETEventsManageabilityException(failure.Message.ToString(), "EnumerateSubscriptions", machineAddress, failure.Failure, failure.Tip, failure);
            }
            Collection<PETSubscription> collection = new Collection<PETSubscription>();
            for (int i = 0; i < handles.Length; i++)
            {
                PETSubscription s;
                PETSubscription subscription = GetSubscription(handles[i]);
                if (subscription != null)
                {
                    // The sender type is derived from FreeText. When it maps to a type, the typed
                    // constructor is used, and otherwise the free text passes through unchanged.
                    SenderIDType senderType = amt.EventManager.PETEventsManager.GetSenderIDType(subscription.FreeText);
                    // A subscription whose policy matched an existing filter keeps the Filter
                    // object, and one without a match keeps only the FilterID.
                    if (subscription.Filter != null)
                    {
                        if (senderType != SenderIDType.None)
                            s = new PETSubscription(subscription.ListenerAddress, subscription.Filter, senderType);
                        else
                            s = new PETSubscription(subscription.ListenerAddress, subscription.Filter, subscription.FreeText);
                    }
                    else
                    {
                        if (senderType != SenderIDType.None)
                            s = new PETSubscription(subscription.ListenerAddress, subscription.FilterID, senderType);
                        else
                            s = new PETSubscription(subscription.ListenerAddress, subscription.FilterID, subscription.FreeText);
                    }
                    // SetSender's return value replaces s, so whatever it yields is what the
                    // collection holds.
                    s = amt.EventManager.PETEventsManager.SetSender(s);
                    collection.Add(s);
                }
            }
            return collection;
        }

        /// <summary>
        /// Counts the raw handles returned by the device, including any entries that
        /// GetSubscription would later skip.
        /// </summary>
        public uint GetNumOfSubscriptions()
        {
            uint[] handles;
            try
            {
                handles = GetSubscriptionsHandles();
            }
            catch (PETEventsManageabilityException failure)
            {
                // The inner failure code and tip are kept, and the method name is changed to this
                // one.
                throw new PETEventsManageabilityException(failure.Message, "GetNumOfSubscriptions", machineAddress, failure.Failure, failure.Tip, failure);
            }
            return (uint)handles.Length;
        }

        #endregion

        #region "Filters"

        /// <summary>
        /// A null filter is ignored. On success the handle the device assigns is written into
        /// filter.handle, which DeleteFilter later needs.
        /// </summary>
        public void CreateFilter(Filter filter)
        {
            if (null != filter)
            {
                PT_STATUS status;
                EventFilterType eventFilter = InitializationFilter(filter);
                try
                {
                    uint filterHandle;
                    // The catch below also wraps the PT_STATUS exception thrown in this block, so
                    // callers see the generic message with the status exception as its inner
                    // exception.
                    status = (PT_STATUS)eventManagerService.AddEventFilter(eventFilter, out filterHandle);
                    if (status != PT_STATUS.PT_STATUS_SUCCESS)
                        throw new PETEventsManageabilityException("PT_STATUS = " + status.ToString(),
                            "CreateFilter", machineAddress, PETEventsFailures.GeneralError, String.Empty);
                    filter.handle = filterHandle;
                }
                catch (Exception manageabilityExcption)
                {
                    throw new PETEventsManageabilityException("Error: Failed to create a filter. Ensure the parameters are valid",
                        "CreateFilter", machineAddress, PETEventsFailures.GeneralError, String.Empty, manageabilityExcption);
                }
            }
        }

        /// <summary>
        /// Finds the first device filter whose PolicyID equals the given filter's and overwrites it
        /// in place. If no filter matches, or the filter is null, the method returns without any
        /// change or error.
        /// </summary>
        public void Updatefilter(Filter filter)
        {
            Filter filterToCheckWith;
            try
            {
                // Writes into the shared fields, replacing whatever an earlier enumeration left
                // there.
                GetFiltersHandles(out filtersHandles, out filtersNum);
            }
            catch (PETEventsManageabilityException ex)
            {
                throw new PETEventsManageabilityException("Failed to get filters handles",
                     "Updatefilter", machineAddress, ex.Failure, ex.Tip, ex);
            }
            for (int i = 0; i < filtersNum; i++)
            {
                try
                {
                    filterToCheckWith = GetFilter(filtersHandles[i]);
                }
                catch (PETEventsManageabilityException ex)
                {
                    throw new PETEventsManageabilityException("Failed to get the filter by its handle",
                        "Updatefilter", machineAddress, ex.Failure, ex.Tip, ex);
                }
                if (filter != null && filterToCheckWith.PolicyID == filter.PolicyID)
                {
                    EventFilterType eventFilter = InitializationFilter(filter);
                    // Any non-zero return is reported as AccessDenied rather than being decoded as
                    // a PT_STATUS value.
                    if (eventManagerService.UpdateEventFilter(filtersHandles[i], eventFilter) != 0)
                        throw new PETEventsManageabilityException("Could not update the filter",
                          "Updatefilter", machineAddress, PETEventsFailures.AccessDenied, String.Empty);
                    return;
                }
            }
        }

        /// <summary>
        /// Needs filter.handle to have been set, which CreateFilter, EnumerateFilters,
        /// GetFilterByID or UnSubscribe do. NOT_PERMITTED maps to AccessDenied, and other failures
        /// map to GeneralError.
        /// </summary>
        public void DeleteFilter(Filter filter)
        {
            PT_STATUS status = (PT_STATUS)eventManagerService.RemoveEventFilter(filter.handle);
            if (status != PT_STATUS.PT_STATUS_SUCCESS)
            {
                if (status == PT_STATUS.PT_STATUS_NOT_PERMITTED)
                {
                    throw new PETEventsManageabilityException("filter with policy ID " + filter.PolicyID.ToString() + " could not be deleted",
                      "DeleteFilter", machineAddress, PETEventsFailures.AccessDenied, String.Empty);
                }
                else
                    throw new PETEventsManageabilityException("PT_STATUS = " + status.ToString(), "DeleteFilter", machineAddress,
                     PETEventsFailures.GeneralError, String.Empty);
            }
            // Drops the cached handle list once a filter is gone. Every method that reads
            // filtersHandles enumerates again first.
            filtersHandles = null;
        }

        /// <summary>
        /// Returns the device's reported filter count. It also refreshes the shared filtersHandles,
        /// so later code sees a current list.
        /// </summary>
        public Int32 GetNumOfFilters()
        {
            try
            {
                GetFiltersHandles(out filtersHandles, out filtersNum);
            }
            catch (PETEventsManageabilityException ex)
            {
                throw new PETEventsManageabilityException("Failed to get filters handles",
                  "GetNumOfFilters", machineAddress, ex.Failure, ex.Tip, ex);
            }
            return filtersNum;
        }

        /// <summary>
        /// Does a linear scan that returns the first filter with the given policy ID, with its
        /// handle filled in, or null when none match.
        /// </summary>
        public Filter GetFilterByID(uint policyID)
        {
            Filter filterToCheckWith;
            try
            {
                GetFiltersHandles(out filtersHandles, out filtersNum);
            }
            catch (PETEventsManageabilityException ex)
            {
                throw new PETEventsManageabilityException("Failed to get filters handles",
                   "GetFilterByID", machineAddress, ex.Failure, ex.Tip, ex);
            }
            for (int i = 0; i < filtersNum; i++)
            {
                try
                {
                    filterToCheckWith = GetFilter(filtersHandles[i]);
                }
                catch (PETEventsManageabilityException ex)
                {
                    throw new PETEventsManageabilityException("Failed to get the filter by its handle",
                        "GetFilterByID", machineAddress, ex.Failure, ex.Tip, ex);
                }
                // GetFilter does not set the handle, so it is copied in from the enumeration slot.
                filterToCheckWith.handle = filtersHandles[i];
                if (filterToCheckWith.PolicyID == policyID)
                    return filterToCheckWith;
                try
                {
                    // After each miss the handle list and count are fetched again, so the loop
                    // bound and the indexing follow the latest enumeration.
                    GetFiltersHandles(out filtersHandles, out filtersNum);
                }
                catch (PETEventsManageabilityException ex)
                {
                    throw new PETEventsManageabilityException("Failed to get filters handles",
                      "GetFilterByID", machineAddress, ex.Failure, ex.Tip, ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Lists every device filter with its handle set. A failure reading any single filter
        /// aborts the whole enumeration.
        /// </summary>
        public Collection<Filter> EnumerateFilters()
        {

            Collection<Filter> filters = new System.Collections.ObjectModel.Collection<Filter>();
            try
            {
                GetFiltersHandles(out filtersHandles, out filtersNum);
            }
            catch (PETEventsManageabilityException ex)
            {
                throw new PETEventsManageabilityException("Failed to get filters handles",
                  "EnumerateFilters", machineAddress, ex.Failure, ex.Tip, ex);
            }
            for (int i = 0; i < filtersNum; i++)
            {
                Filter filter;
                try
                {
                    filter = GetFilter(filtersHandles[i]);
                }
                catch (PETEventsManageabilityException ex)
                {
                    // The wrapped exception names "GetFilterByID" as its method, so failures from
                    // this method show up under that name.
                    throw new PETEventsManageabilityException("Failed to get the filter by its handle",
                         "GetFilterByID", machineAddress, ex.Failure, ex.Tip, ex);
                }
                filter.handle = filtersHandles[i];
                filters.Add(filter);
            }

            return filters;
        }

        /// <summary>
        /// Refreshes the filter count through GetNumOfFilters and compares it with the version's
        /// cap. The match must be exact: on version "2.6" a count of 17 returns true.
        /// </summary>
        public bool ExistingTooManyFilters()
        {
            if (Utils.Utils.CompareVersions(version, "2.6") >= 0)
            {
                if (GetNumOfFilters() == LATER_MAX_FILTERS)
                    return true;
            }
            else
            {
                if (GetNumOfFilters() == EARLIER_MAX_FILTERS)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Overwrites the first eligible device filter with the new filter's settings and policy
        /// ID. A filter is eligible when no other subscription uses it and it either does not log
        /// or has a policy ID below 18. For example, an unused logging filter with policy 20 is
        /// kept, while policy 5 would be replaced.
        /// </summary>
        public void ReplaceUnusedFilterBytheNew(Filter filter)
        {
            Collection<Filter> filters = EnumerateFilters();

            foreach (Filter currFilter in filters)
            {
                if (currFilter.PolicyID == 134)
                    continue; //skip the default filter

                // Asks PETEventsManager whether any subscription besides the caller's relies on
                // this policy ID. A used filter is never replaced.
                bool filterUsedByOther = amt.EventManager.PETEventsManager.CheckIfFilterUsedByOther(currFilter.PolicyID);
                if (!filterUsedByOther && !currFilter.LogOnEvent ||
                    (!filterUsedByOther && currFilter.LogOnEvent && currFilter.PolicyID < 18))
                {
                    EventFilterType eventFilter = InitializationFilter(filter);
                    // Rewrites the filter behind the existing handle, so the device filter count
                    // does not change.
                    if (eventManagerService.UpdateEventFilter(currFilter.handle, eventFilter) != 0)
                        throw new PETEventsManageabilityException("Filter with policy ID " + currFilter.PolicyID.ToString() + " cannot be replaced",
                         "CreateFilter", machineAddress, PETEventsFailures.AccessDenied, String.Empty);
                    // Clears the cached handles after the device's filter list changes.
                    filtersHandles = null;
                    return;
                }
            }

            // This is reached when no filter qualifies, including when the list is empty.
            throw new PETEventsManageabilityException("Cannot create a new filter. To be able to do that, first unsubscribe one subscriber, or unregister one filter from the log",
               "CreateFilter", machineAddress, PETEventsFailures.FiltersMaxLimitReached, String.Empty);
        }

        #endregion
        #endregion

        #region "Private Methods"
        #region "Subscriptions"

        /// <summary>
        /// Both branches start at index 0 with the flag set to false. The older branch also passes
        /// 0x1 and discards the count outputs, so only the handle array is returned. Any failure,
        /// including a non-success status, is wrapped once as GeneralError.
        /// </summary>
        private uint[] GetSubscriptionsHandles()
        {
            //EnumerateAlertSubscriptions has been deprecated after 2.5.0
            uint[] handles;
            try
            {
                PT_STATUS status;
                if (Utils.Utils.CompareVersions(version, "2.5") >= 0)
                {
                    status = (PT_STATUS)this.eventManagerService.
                        EnumerateGeneralAlertSubscriptions(0, false, out handles);
                }
                else
                {
                    uint numOfSubscription;
                    uint numRemaining;

                    status = (PT_STATUS)this.eventManagerService.
                        EnumerateAlertSubscriptions((uint)0x1, 0, false,
                                                    out numOfSubscription, out numRemaining, out handles);
                }

                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                    throw new PETEventsManageabilityException(
                        "PT_STATUS = " + status.ToString(),
                        "GetSubscriptionsHandles", machineAddress, PETEventsFailures.GeneralError, String.Empty);
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException(
                    "Error: Failed to get the subscriptions handles",
                    "GetSubscriptionsHandles", machineAddress, PETEventsFailures.GeneralError, String.Empty, ex);
            }
            return handles;
        }

        /// <summary>
        /// Reads one subscription and converts it into a PETSubscription, attaching the matching
        /// Filter when GetFilterByID finds one and the bare policy ID otherwise. Each call runs a
        /// full filter scan. Every failure is wrapped as "Failed to get the subscription".
        /// </summary>
        private PETSubscription GetSubscription(uint handle)
        {
            try
            {
                PETSubscription subsToReturn;
                if (Utils.Utils.CompareVersions(version, "2.5") < 0)
                {
                    AlertSubscriptionType alertSubscription;
                    PT_STATUS status = (PT_STATUS)this.eventManagerService.GetAlertSubscription(
                        handle, out alertSubscription);
                    if (status != PT_STATUS.PT_STATUS_SUCCESS)
                        throw new PETEventsManageabilityException("PT_STATUS = " + status.ToString(),
                            "GetSubscription", machineAddress, PETEventsFailures.GeneralError, String.Empty);
                    // Reverses the packing done in Subscribe. On a little-endian host, 0xC0A8010A
                    // becomes 0x0A01A8C0 after NetworkToHostOrder, and IPAddress(long) reads the
                    // lowest byte first, which gives 192.168.1.10. The cast through uint stops a
                    // negative int from sign-extending into the long.
                    IPAddress ipAddress = new IPAddress((long)(uint)IPAddress.NetworkToHostOrder((int)(alertSubscription.DestinationAddress)));

                    Filter filter = GetFilterByID(alertSubscription.AlertSubscriptionPolicyID);
                    if (filter != null)
                        subsToReturn = new PETSubscription(ipAddress.ToString(), filter, GetCommunityString());
                    else
                        subsToReturn = new PETSubscription(ipAddress.ToString(), alertSubscription.AlertSubscriptionPolicyID, GetCommunityString());
                    subsToReturn = amt.EventManager.PETEventsManager.SetSender(subsToReturn);
                }
                else
                {
                    AlertSubscriptionGeneralType alertGeneralSubscription;
                    PT_STATUS status = (PT_STATUS)this.eventManagerService.GetGeneralAlertSubscription(
                        handle, out alertGeneralSubscription);
                    if (status != PT_STATUS.PT_STATUS_SUCCESS)
                        throw new PETEventsManageabilityException("PT_STATUS = " + status.ToString(),
                            "GetSubscription", machineAddress, PETEventsFailures.GeneralError, String.Empty);

                    //Soap alerts should be removed
                    if (alertGeneralSubscription.Item.GetType() == typeof(AlertSubscriptionSoapType))
                    {
                        // Reading a SOAP-type subscription cancels it on the device as a side
                        // effect. That means UnSubscribe, UnSubscribeAll and
                        // EnumerateSubscriptions can all delete such entries.
                        UnSubscribe(handle);
                        return null;
                    }

                    // The non-SOAP item is cast to the SNMP type. A null community string is
                    // turned into String.Empty before the constructor is called.
                    Filter filter = GetFilterByID(alertGeneralSubscription.PolicyID);
                    if (filter != null)
                        subsToReturn = new PETSubscription(((AlertSubscriptionSNMPType)alertGeneralSubscription.Item).Address.Item.ToString(), filter,
                            ((AlertSubscriptionSNMPType)alertGeneralSubscription.Item).CommunityString == null
                            ? String.Empty : ((AlertSubscriptionSNMPType)alertGeneralSubscription.Item).CommunityString);
                    else
                        subsToReturn = new PETSubscription(((AlertSubscriptionSNMPType)alertGeneralSubscription.Item).Address.Item.ToString(),
                            alertGeneralSubscription.PolicyID,
                            ((AlertSubscriptionSNMPType)alertGeneralSubscription.Item).CommunityString == null
                            ? String.Empty : ((AlertSubscriptionSNMPType)alertGeneralSubscription.Item).CommunityString);
                    // The sender is normalized through PETEventsManager, the same way the older
                    // branch does it.
                    subsToReturn = amt.EventManager.PETEventsManager.SetSender(subsToReturn);
                }
                return subsToReturn;
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Failed to get the subscription",
                    "GetSubscription", machineAddress, PETEventsFailures.GeneralError, String.Empty, ex);
            }
        }

        /// <summary>
        /// Cancels any subscription by handle. It is used for both the general and the older kind,
        /// and every failure is wrapped with a connection tip.
        /// </summary>
        private void UnSubscribe(uint handle)
        {
            try
            {
                PT_STATUS status = (PT_STATUS)this.eventManagerService.CancelAlertSubscription(handle);
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                    throw new PETEventsManageabilityException("PT_STATUS = " + status.ToString(),
                          "UnSubscribe", machineAddress, PETEventsFailures.GeneralError, String.Empty);
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Error: Failed to unsubscribe the event subscriber",
                    "UnSubscribe", machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }
        }
        #endregion

        #region "Filters"

        /// <summary>
        /// Fills the out parameters from one enumeration call. The count comes from the
        /// device-reported numOfFilters, not from the array length, and callers loop up to that
        /// count.
        /// </summary>
        private void GetFiltersHandles(out uint[] handles, out Int32 num)
        {
            try
            {
                uint numOfFilters;
                uint numRemaining;
                uint[] filterHandles;

                PT_STATUS status = (PT_STATUS)eventManagerService.
                    EnumerateEventFilters(0x1, 0, false, out numOfFilters, out numRemaining, out filterHandles);
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                    throw new PETEventsManageabilityException("PT_STATUS = " + status.ToString(),
                        "GetFiltersHandles", machineAddress, PETEventsFailures.GeneralError, String.Empty);
                num = (int)numOfFilters;
                handles = filterHandles;
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Failed to get filter handles",
                    "GetFiltersHandles", machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }
        }

        /// <summary>
        /// Reads one filter into a Filter object without setting its handle. Callers copy the
        /// handle from the enumeration index themselves.
        /// </summary>
        private Filter GetFilter(uint handle)
        {
            try
            {
                EventFilterType eventFilter;
                PT_STATUS status = (PT_STATUS)eventManagerService.GetEventFilter(handle, out eventFilter);
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                    throw new PETEventsManageabilityException("PT_STATUS = " + status.ToString(),
                        "GetFilter", machineAddress, PETEventsFailures.GeneralError, String.Empty);

                Filter filterToReturn = new Filter(eventFilter.DeviceAddress, eventFilter.EventSensorType, eventFilter.EventOffset, eventFilter.EventSourceType,
                        eventFilter.EventSeverity, eventFilter.SensorNumber, eventFilter.Entity, eventFilter.EntityInstance,
                        eventFilter.AlertSubscriptionPolicyID, eventFilter.EventType, true, false, true); //create so we will not create a new handle

                Boolean logOnEvent = true;
                // LogOnEvent comes from bit 0x80 of FilterAction. An action of 0x81 gives true,
                // and 0x01 gives false.
                if ((eventFilter.FilterAction & LOG_ON_EVENT) != LOG_ON_EVENT)
                    logOnEvent = false; //parse the filter action
                filterToReturn.LogOnEvent = logOnEvent;

                return filterToReturn;
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Failed to get the filter",
                    "GetFilter", machineAddress, PETEventsFailures.GeneralError, "Check the connection with the Intel AMT platform", ex);
            }
        }
        #endregion

        #region "Other"
        /// <summary>
        /// Sends the sender as UTF-8 bytes with the length taken from sender.Length. For "public"
        /// both are 6. A null sender makes GetBytes throw, and that exception is wrapped like the
        /// others.
        /// </summary>
        private void SetCommunityString(String sender)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(sender);
                PT_STATUS status = (PT_STATUS)eventManagerService.SetAlertCommunityString((byte)sender.Length, bytes);
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                    throw new PETEventsManageabilityException("PT_STATUS = " + status.ToString(),
                        "SetCommunitystring", machineAddress, PETEventsFailures.GeneralError, String.Empty);
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Failed to set the community string",
                    "SetCommunityString", machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }
        }

        /// <summary>
        /// Decodes the whole returned byte array as UTF-8. The returned length value is not used to
        /// trim the array.
        /// </summary>
        private String GetCommunityString()
        {
            try
            {
                byte length;
                byte[] byteCommunityString;
                PT_STATUS status = (PT_STATUS)eventManagerService.
                    GetAlertCommunityString(out length, out byteCommunityString);
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                    throw new PETEventsManageabilityException("PT_STATUS = " + status.ToString(),
                        "GetCommunityString", machineAddress, PETEventsFailures.GeneralError, String.Empty);
                return Encoding.UTF8.GetString(byteCommunityString);
            }
            catch (Exception ex)
            {
                throw new PETEventsManageabilityException("Failed to get the community string",
                    "GetCommunityString", machineAddress, PETEventsFailures.GeneralError, "Check the connetion with the Intel AMT platform", ex);
            }
        }


        /// <summary>
        /// Always produces an enabled filter whose actions include SEND_ALERT. LogOnEvent true
        /// gives FilterAction 0x81, and false gives 0x01. FilterConfiguration is always 0x80.
        /// </summary>
        private static EventFilterType InitializationFilter(Filter filter)
        {
            EventFilterType eventFilter = new EventFilterType(){
                DeviceAddress = filter.DeviceAddress,
                Entity = filter.Entity,
                EntityInstance = filter.EntityInstance,
                EventOffset = filter.EventOffset,
                EventSensorType = filter.EventSensorType,
                EventSeverity = filter.EventSeverity,
                EventSourceType = filter.EventSourceType, 
                EventType = filter.EventType,
                SensorNumber = filter.SensorNumber
            };

            //configure the filter
            byte config = 0;
            config |= ENABLE_FILTER;
            eventFilter.FilterConfiguration = config;


            //configure the filter's actions
            byte action = 0;
            action |= SEND_ALERT;
            if (filter.LogOnEvent)
                action |= LOG_ON_EVENT;
            eventFilter.FilterAction = action;

            // The policy ID goes into the filter itself, and subscriptions link to filters by
            // matching this value.
            eventFilter.AlertSubscriptionPolicyID = filter.PolicyID;

            return eventFilter;
        }
        #endregion
       
        #endregion 

        /// <summary>
        /// Holds the "major.minor" string built in the constructor. Every version branch compares
        /// against it.
        /// </summary>
        private string version;
        /// <summary>
        /// A cache shared with filtersHandles. GetFiltersHandles overwrites both, and each public
        /// filter method refreshes them before reading.
        /// </summary>
        private Int32 filtersNum;
        private string machineAddress;
        /// <summary>
        /// The handles from the last enumeration. DeleteFilter and ReplaceUnusedFilterBytheNew set
        /// it to null after they change the device's filters.
        /// </summary>
        private uint[] filtersHandles;
        private EventManagerService eventManagerService;
        private NetworkAdministrationService networkAdministrationService;
        private AMTInstanceManager amt;
        /// <summary>
        /// Makes Dispose idempotent: a second call returns before touching the services again.
        /// </summary>
        private bool _disposed;

        #region IDisposable Members

        /// <summary>
        /// Only the managed path, where disposing is true, disposes the two services. The flag is
        /// set either way, so neither path runs twice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                networkAdministrationService.Dispose();
                eventManagerService.Dispose();
            }

            _disposed = true;

        }
        /// <summary>
        /// Disposes the services and suppresses finalization for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
