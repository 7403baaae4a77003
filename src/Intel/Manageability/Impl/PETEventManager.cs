using Intel.Manageability.Exceptions;
using Intel.Manageability.Interfaces;
using Intel.Manageability.Events;
using HLAPI.Events.PETEvents;
using HLAPI.Implementation.InternalSPI;
using Intel.Manageability.CimFrameworkSPIImpl;
using System;
using System.Collections.ObjectModel;

namespace Intel.Manageability.Impl
{
    /// <summary>
    /// Adds filter bookkeeping over the internal PET layer: makes or updates the alert filter a
    /// subscription needs, removes it on unsubscribe, and undoes filter changes when subscribing
    /// fails.
    /// </summary>
    internal class PETEventManager : BaseImpl, IPETEvents,IDisposable
    {
        // the internal class of PET Events
        private IPETEventsInternal _PETEventsInternal;
        // the address of the machine we are connecting to
        private string machineAddress;

        private bool _disposed = false;

        // A constructor of this class
        internal PETEventManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            // get the current machine address
            machineAddress = amtInstanceManager.WsManConnection.Address;
            // create an instance of the internal class
            _PETEventsInternal = new PETEventsWSMAN(amtInstanceManager);
            
        }
        
        // Subscribe to an event
        public void Subscribe(PETSubscription subscription)
        {
            // boolean to know if we add a filter to activate it, so will we delete it in exception
            bool addingFilter = false;
            // boolean to know if we changed a filter, so will we change back it in exception
            bool updatingFilter = false;
            // initialize the filter of the inserted subscription
            Filter filter = null;
            // initialize the old filter to be able to restaure it in exception
            Filter oldFilter = null;            
            // The rollback in the catch depends on addingFilter and updatingFilter being set only
            // after the create or update call has returned.
            try
            {
                // if the inserted subscription is not null
                if (null != subscription)
                {
                    // case insert subscription with filter ID
                    if (0 != subscription.FilterID)
                    {
                        // get the filter according to the ID
                        filter = GetFilterByID(subscription.FilterID);
                        // if there is not a filter with this policyID
                        if (null == filter)
                        {
                            // A FilterID that is not zero must name a filter that already exists;
                            // this path never creates one.
                            throw new PETEventsManageabilityException("There is no filter with this ID", "Subscribe", machineAddress, PETEventsFailures.FilterDoesNotExist,
                                "You can subscribe with a policy ID as long as there is an event with this policy ID");
                        }
                        // set the filter within the subscription
                        subscription.Filter = filter;
                        // save a referece to the filter
                        oldFilter = filter;
                        
                    }
                    // insert subscription with a filter
                    else
                    {
                        // Get the Filter of the inserted subscription
                        filter = GetFilterByID(subscription.Filter.PolicyID);
                        // save the device's filter, to restore it in exception
                        oldFilter = filter;
                        // if there is not a filter with the inserted policyID
                        if (null == filter)
                        {
                            // Create the filter
                            CreateFilter(subscription.Filter);
                            // set the boolean to true so will we delete the filter in exception
                            addingFilter = true;
                        }
                        // if the filter we want to create already exists and different (not same instance!!!) in sub and fltr we will check to update
                        else if (filter !=  subscription.Filter)
                        {
                            // check if someone else uses this filter
                            bool userFilter = CheckIfFilterUsedByOther(subscription.Filter.PolicyID);
                            // if nobody uses the filter, and either it is not registered to the log or it is a pre-defined filter, we will change it
                            if ((!userFilter && !subscription.Filter.LogOnEvent) || (!userFilter  && subscription.Filter.PolicyID < 18))
                            {
                                // Changing a filter in place affects every subscription bound to
                                // its policy ID, so this runs only when no other subscription uses
                                // it and it is not logged, or when it is a predefined filter (ID 1 to 17).
                                UpdateFilter(subscription.Filter);                               
                                // set the boolean to true so will we change back the filter in exception
                                updatingFilter = true;
                            }
                            else
                            {
                                // A filter used by another subscription, or a user-defined one
                                // with LogOnEvent set, is never altered here; the caller has to
                                // free it first.
                                throw new PETEventsManageabilityException("Filter ID " + subscription.Filter.PolicyID +"  is already used by another filter or registered to the log. Cannot be updated",
                                    "Subscribe",machineAddress, PETEventsFailures.AccessDenied, "To be able to update this filter, first unregister it from the log, or unsubscribe from the subscription that uses it");
                            }

                        }                       
                    }

                    // The sender is worked out only after the filter step, because the UUID and
                    // FQDN lookups can throw and must not leave a filter half-made with no
                    // rollback flag set.
                    subscription = SetSender(subscription);
                    // send the subscription to the internal class
                    _PETEventsInternal.Subscribe(subscription, addingFilter, updatingFilter, oldFilter);                    
                }
                else
                {
                    throw new PETEventsManageabilityException("Error: Cannot subscribe with a null subscription", "Subscribe",machineAddress, PETEventsFailures.IllegalInput,string.Empty);
                }
            }
            // catch an exception
            catch (PETEventsManageabilityException ex)
            {
                // if the subscription already exists, rethrow without restoring the filter
                if (ex.ToString().Contains("AlreadyExist") || ex.ToString().Contains("Duplicate subscription"))
                {
                    // A duplicate or already-existing subscription means the filter on the device
                    // belongs to that subscription, so it returns before the rollback below and
                    // the filter is neither deleted nor restored.
                    throw new PETEventsManageabilityException(ex.Message, "Subscribe", machineAddress, ex.Failure, ex.Tip, ex);
                }
                // if a filter was created before the subscription step we will delete it before we throw the Exception
                if (addingFilter)
                {
                    // Rollback of a filter made by this call. DeleteFilter checks usage again
                    // first, so a filter that another subscription picked up meanwhile stays in
                    // place.
                    DeleteFilter(subscription.Filter);
                }
                // if a filter was changed before the subscription step we will restore it before we throw the Exception
                else if (updatingFilter)
                {
                    // oldFilter is the filter as the device held it before UpdateFilter.
                    UpdateFilter(oldFilter);
                }
                // if AMT FW doesnt support IPv6 we throw a specific exception
                if (ex.ToString().Contains("does not support IPv6"))
                {
                    throw new PETEventsManageabilityException(ex.Message, "Subscribe", machineAddress, PETEventsFailures.IPv6DoesNotSupported, ex.Tip, ex);
                }
                // throw the "regular" exception
                throw new PETEventsManageabilityException(ex.Message, "Subscribe", machineAddress, ex.Failure, ex.Tip, ex);
            }
        }

        // unsubscribe from an existing subscription and deletes its filter
        public void UnSubscribe(PETSubscription subscription)
        {
            try
            {
                // unsubscribe from the subscription, if it is succeded to unsubscribe
                if (_PETEventsInternal.UnSubscribe(subscription))
                {
                    // get the filter, if the subscription had the filter ID
                    if (0 != subscription.FilterID)
                    {
                        // A subscription given only by ID carries no Filter object, so the filter
                        // is fetched here before it is deleted; it may come back null, and
                        // DeleteFilter then throws IllegalInput.
                        subscription.Filter = GetFilterByID(subscription.FilterID);
                    }

                    // Removing the subscription has already worked at this point, so a filter that
                    // is still in use is treated as success rather than an error.
                    try
                    {
                        // delete the filter from the FW
                        DeleteFilter(subscription.Filter);
                    }
                    // if cannot delete the filter
                    catch (PETEventsManageabilityException ex)
                    {
                        // if the filter could not be deleted for another reason than being in use
                        if (!ex.Message.Contains("Filter could not be deleted"))
                        {
                            // throw a new exception
                            throw new PETEventsManageabilityException(ex.Message, "Unsubscribe", machineAddress, ex.Failure, ex.Tip, ex);
                        }
                    }
                }
            }
            catch (PETEventsManageabilityException ex)
            {
                // throw it if cannot unsubcribe
                throw new PETEventsManageabilityException(ex.Message, "UnSubscribe", machineAddress, ex.Failure, ex.Tip, ex);
            }
        }

        // Unsubscribe from all subscription, without deleting all filters
        public void UnSubscribeAll()
        {
            try
            {
                _PETEventsInternal.UnSubscribeAll();
                
            }
            catch (PETEventsManageabilityException ex)
            {
                throw new PETEventsManageabilityException(ex.Message, "UnSubscribeAll", machineAddress, ex.Failure, ex.Tip, ex);
            }
        }

        // Enumerate a collection of existing subscriptions
        public Collection<PETSubscription> EnumerateSubscriptions()
        {
           
            try
            {              
                return _PETEventsInternal.EnumerateSubscriptions();
            }
            catch (PETEventsManageabilityException ex)
            {
                throw new PETEventsManageabilityException(ex.Message, "EnumerateSubscriptions", machineAddress, ex.Failure, ex.Tip,ex);
            }
        }

        // Get the number of exsiting subscription of AMT FW
        public uint GetNumOfSubscriptions()
        {
            
            try
            {
                    return _PETEventsInternal.GetNumOfSubscriptions();
            } 
            catch (PETEventsManageabilityException ex)
            {
                throw new PETEventsManageabilityException(ex.Message, "GetnumOfSubscriptions", machineAddress, ex.Failure, ex.Tip, ex);
            }

        }
        #region Helper functions

        // Create the inserted filter
        internal void CreateFilter(Filter filter)
        {           

            try
            {
                _PETEventsInternal.CreateFilter(filter);
            }
            catch (PETEventsManageabilityException ex)
            {
                // creating filter failed, may be there is no room, check if can replace filter and create a new one only with its policyID
                if (_PETEventsInternal.ExistingTooManyFilters())
                {
                    try
                    {
                        // Too many filters on the device: an unused filter gives up its slot to
                        // the new one instead of the create failing.
                        _PETEventsInternal.ReplaceUnusedFilterBytheNew(filter);
                    }
                    catch (PETEventsManageabilityException ex2)
                    {
                        throw new PETEventsManageabilityException("Failed to replace the new filter with unused filter. Maybe all filters are used by other", "CreateFilter", machineAddress, ex2.Failure, ex2.Tip, ex2);
                    }
                }
                else
                {
                    // creation failed, throw the caught exception
                throw new PETEventsManageabilityException("Failed to create the inserted filter", "CreateFilter", machineAddress, ex.Failure, ex.Tip, ex);
                }
            }
        }

        // Update an existing filter
        internal void UpdateFilter(Filter filter)
        {
            if (null != filter)
            {
                // This one exact filter, policy ID 134 with these field values, is refused; the
                // same ID with any other field value goes on to the device.
                if (filter.DeviceAddress == 255 &&
                    filter.EventSensorType == 192 &&
                    filter.EventOffset == 0 &&
                    filter.EventSourceType == 88 &&
                    filter.EventSeverity == 2 &&
                    filter.SensorNumber == 255 &&
                    filter.Entity == 38 &&
                    filter.EntityInstance == 0 &&
                    filter.PolicyID == 134 &&
                    filter.EventType == 112)
                {
                    throw new PETEventsManageabilityException("Filter with policy ID 134 could not be updated", "Updatefilter", machineAddress, PETEventsFailures.AccessDenied, string.Empty);
                }
                try
                {
                   
                    _PETEventsInternal.Updatefilter(filter);
                }
                catch (PETEventsManageabilityException ex)
                {
                   
                    throw new PETEventsManageabilityException("Failed to update the requested filter", "UpdateFilter", machineAddress, ex.Failure, ex.Tip, ex);
                }
            }
            else
            {
                throw new PETEventsManageabilityException("Cannot update a null filter", "UpdateFilter", machineAddress, PETEventsFailures.GeneralError, string.Empty);
            }
        }

        // Delete filter
        internal void DeleteFilter(Filter filter)
        {
            bool canBeDeleted;
            try
            {
                // This throws instead of returning false when the filter is in use or protected,
                // so in practice canBeDeleted is never false.
                canBeDeleted = CheckIfFilterCanBeDeleted(filter);
            }
            catch (PETEventsManageabilityException ex)
            {
                
                throw new PETEventsManageabilityException(ex.Message, "DeleteFilter", machineAddress, ex.Failure, ex.Tip, ex);
            }
            if (canBeDeleted)
            {
                try
                {
                   
                    _PETEventsInternal.DeleteFilter(filter);
                }
                catch (PETEventsManageabilityException ex)
                {
                    
                    throw new PETEventsManageabilityException("Failed to delete the requested filter", "DeleteFilter", machineAddress, ex.Failure, ex.Tip, ex);
                }
            }
            
        }

        // Check if the inserted filter used by another existing subscription
        internal bool CheckIfFilterUsedByOther(uint policyID)
        {
            Collection<PETSubscription> existingSubscriptions;
            // Try to get the collection of existing subscription
            try
            {
                // Each call fetches all subscriptions from the device again, so the result
                // reflects device state, not local state.
                existingSubscriptions = EnumerateSubscriptions();
            }
            catch (PETEventsManageabilityException ex)
            {
                throw new PETEventsManageabilityException("Failed to get collection of existing subscriptions", "CheckIfFilterUsedByOther", machineAddress, ex.Failure, ex.Tip);
            }
            // for each existing subscription
            foreach (PETSubscription existingSubscription in existingSubscriptions)
            {
                // if the subscription has a full filter
                if (null != existingSubscription.Filter)
                {
                    /* We go though all the subscriptions to look for our filter
                     * if the policyID exists in one of the subscriptions
                     * the filter is being used by another subscription */
                    if (existingSubscription.Filter.PolicyID == policyID)
                    {
                        return true;
                    }
                }
                // the subscription has the filter ID
                else
                {
                    // Check if the policyID is exist in one of the subscriptions
                    if (existingSubscription.FilterID == policyID)
                    {
                        return true;
                    }
                }
            }
            // the inserted filter isn't used by an existing subscription
            return false;
        }

        // return the a filter according to the inserted ID
        internal Filter GetFilterByID(uint policyID)
        {        
            try
            {
                return _PETEventsInternal.GetFilterByID(policyID);     
            }
            catch (PETEventsManageabilityException ex)
            {
                throw new PETEventsManageabilityException("Failed to get filter with the inserted policy ID", "GetFilterByID", machineAddress, ex.Failure, ex.Tip, ex);   
            }
            
        }

        // return a string of the sender according to PETSenderType element  
        internal string RetrunSenderFromEnum(SenderIDType senderIDType)
        {
          
            switch (senderIDType)
            {
                case SenderIDType.CurrentAddress:
                    return checkString(AMTInstance.WsManClient.Connection.Host);
                case SenderIDType.FQDN:
                    return GetFQDN();
                case SenderIDType.UUID:
                    return GetUUID();
            }
            // SenderIDType.None, or any value not listed above, gives an empty sender.
            return string.Empty;
        }

        // return the FQDN of Intel AMT
        internal string GetFQDN()
        {
            try
            {
                return checkString(AMTInstance.GeneralInfo.GetFQDN(FQDN.AMT));
            }
            catch (System.Exception ex)
            {
                throw new ManageabilityException("Failed to get the FQDN of Intel(R) AMT",ex);
            }
        }
        // return the UUID of Intel AMT
        internal string GetUUID()
        {
            // The UUID with its dashes removed, cut to 16 characters so it fits a community
            // string. GetSenderIDType builds the value the same way so the two compare equal.
            return checkString(AMTInstance.HardwareAsset.ComputerSystem.UUID.ToString().Replace("-", ""));
        }

        // return a checked community string name, cut to 16 characters
        internal static string checkString(string str)
        {
            // if the string isn't empty and its length is biger then the max length allowed
            if (!string.IsNullOrEmpty(str) && str.Length > 16)
            {
                // Example: a 32-character UUID keeps only its first 16 characters. Null and empty
                // strings are returned unchanged.
                str = str.Substring(0, 16);
            }
            return str;
        }

        // return a PETSenderType element according to a given community string
        internal SenderIDType GetSenderIDType(string communityString)
        {

            // check if we got the UUID
            string UUID = AMTInstance.HardwareAsset.ComputerSystem.UUID.ToString().Replace("-", "");
            // Each candidate is cut with checkString, matching the way SetSender stored it. Two
            // sources with the same first 16 characters resolve to the first match, UUID before
            // FQDN before address.
            if (communityString == checkString(UUID))
            {
                return SenderIDType.UUID;
            }

            // check if we got our FQDN
            string fqdn = AMTInstance.GeneralInfo.GetFQDN(FQDN.AMT);
            if (communityString == checkString(fqdn))
            {
                return SenderIDType.FQDN;
            }
            // check if we got our current address
            string currentAddress = AMTInstance.WsManClient.Connection.Host;
            if (communityString == checkString(currentAddress))
            {
                return SenderIDType.CurrentAddress;
            }
            // resturn None if did get another community string
            return SenderIDType.None;
        }

        // returns a new Subscription depended on what we got _senderIDType, or _freeText
        internal PETSubscription SetSender(PETSubscription subscription)
        {
          
            // if the inserted subscription isnt null
            if (null != subscription)
            {
                // if the free text isn't null
                if (null != subscription.FreeText)
                {
                    // set the sender as free text element
                    subscription.Sender = subscription.FreeText;
                }
                else
                {
                    // set the sender according to the UUID or FQDN or the current machine address
                    subscription.Sender = RetrunSenderFromEnum(subscription.SenderIDType);
                }
            }
            return subscription;
        }

        // overload method
        internal Collection<Filter> EnumerateFilters()
        {

            return _PETEventsInternal.EnumerateFilters();
        }

        // checks if the inserted filter could be deleted
        internal bool CheckIfFilterCanBeDeleted(Filter filter)
        {
            
            // if the inserted filter is not null
            if (null != filter)
            {
                // check if the filter is already used by filter OR if the filter is registered in the Log, and its policy ID is user defined - we cant delete it
                if (CheckIfFilterUsedByOther(filter.PolicyID) || filter.LogOnEvent && filter.PolicyID > 17)
                {
                    throw new PETEventsManageabilityException("Filter could not be deleted", "DeleteFilter", machineAddress,
                        PETEventsFailures.GeneralError, "To be able to delete this filter, first unregister this filter from the log or unsubscribe from the subscription that uses it");

                }
                return true;
            }
            throw new PETEventsManageabilityException("Cannot delete a null filter", "DeleteFilter", machineAddress, PETEventsFailures.IllegalInput, string.Empty);
        }

        #endregion





        /// <summary>
        /// No resources are held, so there is nothing to release; the flag only keeps a second call
        /// a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;


        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
