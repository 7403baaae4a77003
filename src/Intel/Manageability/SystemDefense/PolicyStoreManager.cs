using System.Collections.Generic;
using System.Collections.ObjectModel;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using System;

namespace Intel.Manageability.SystemDefense
{
	/// <summary>
	/// Represents principals that provide the system defense PolicyStore functionality of the Intel vPro platform.
	/// </summary>
    class PolicyStoreManager : BaseImpl, IPolicyStore, IDisposable
    {
        #region Private Members

        /// <summary>
        /// Internal SystemDefense implementation.
        /// </summary>
        private ISystemDefenseInternal _systemDefenseInternal;

        /// <summary>
        /// Internal flag for the state of the object is in.
        /// </summary>
        private bool _disposed;

        #endregion Private Members
        
        /// <summary>
        /// Default constructor for the PolicyStoreManager class.
        /// <param name="amtInstanceMng">AMT instance manager.</param>
        /// <param name="systemDefenseInternal">An internal SystemDefense implementation.</param>
        /// </summary>
        public PolicyStoreManager(AMTInstanceManager amtInstanceMng, ISystemDefenseInternal systemDefenseInternal)
            :base(amtInstanceMng)
        {
            this._systemDefenseInternal = systemDefenseInternal;
        }

        #region PolicyStore methods implementation

        /// <summary>
        /// Creates or updates the policies in the AMT.
        /// </summary>
        public void CreateOrUpdatePolicies(Collection<Policy> newPolicies)
        {
            // Every input check runs before anything is written to the machine, so a rejected
            // collection leaves the stored policies untouched.
            try
            {
                if (newPolicies == null)
                {
                    throw new ManageabilityIllegalInputException("Policies collection cannot be null");
                }
                if (newPolicies.Count == 0)
                {
                    throw new ManageabilityIllegalInputException("Policies collection cannot be empty");
                }

                // check that there is no dupilicates of policies names in the list
                var policyNamesList = new Collection<string>();
                // Names are compared with ordinal string equality, so "Web" and "web" count as two
                // different policies. A null name is also tracked, so a second null name is
                // reported as a duplicate.
                foreach (var p in newPolicies)
                {
                    if (policyNamesList.Contains(p.Name))
                    {
                        throw new ManageabilitySystemDefenseException(@"Poilcy named " + p.Name + @" appears more than once in the policies list", "CreateOrUpdatePolicies", MachineAddress, SDFailures.PolicyAppearesMoreThanOnce, string.Empty, p.Name);
                    }
                    policyNamesList.Add(p.Name);
                }

                // check policy validity
                foreach (var p in newPolicies)
                {
                    // Each policy is checked on its own against the flag, anti-spoofing and
                    // per-interface limits. The combined totals are checked further down, once the
                    // merged list is built.
                    ValidatePolicy(p); 
                }

                // convert both filters that had been splitted by the AMT as the stored policies
                // to convert them exacly as the AMT in order to check that there in no duplicaions and the file can not be created
                foreach (var p in newPolicies)
                {
                    // Extra filters are gathered in a separate list and appended after the inner
                    // loop ends. Adding to p.Filters while enumerating it would throw
                    // InvalidOperationException.
                    Collection<UserFilter> filtersToAdd = new Collection<UserFilter>();
                    foreach (var filter in p.Filters)
                    {
                        // A Both filter is split into an Outgoing filter and an Incoming clone, so
                        // the counts below match what the machine will store. For example, a
                        // policy with filters {A: Both, B: Incoming} becomes {A: Outgoing, B:
                        // Incoming, A': Incoming}, which is three filters. This changes the
                        // caller's Policy objects in place, and the split stays on them even if a
                        // later check throws.
                        if (filter.Direction == FilterDirection.Both)
                        {
                            // The original is changed before it is cloned, so the clone starts as
                            // Outgoing and only its direction is then switched to Incoming.
                            filter.Direction = FilterDirection.Outgoing;
                            UserFilter newPolicyFilter = filter.Clone();
                            newPolicyFilter.Direction = FilterDirection.Incoming;
                            filtersToAdd.Add(newPolicyFilter);
                        }
                    }
                    foreach (var filter in filtersToAdd)
                    {
                        p.Filters.Add(filter);
                    }
                }
                    
                // get the existing policies - will be used later to prevent policy duplication
                this._systemDefenseInternal.ResetPolicies();
				// This collection is used as a working copy of the machine's state after the
				// write. It is changed below and never written back as a whole.
				Collection<Policy> oldPolicies = GetAllPolicies();

                // check that the policies to add are different from ones existing in the machine

                foreach (var policyToAdd in newPolicies)
                {
                    // This holds the single stored policy with the same name as policyToAdd, or
                    // stays null when the name is new.
                    Policy equivalentOldPolicy = null;
                    foreach (var policyOld in oldPolicies)
                    {
                        // find old policy with the same name
                        if (policyToAdd.Name == policyOld.Name)
                        {
                            // A stored policy equal to the incoming one fails the whole call, so
                            // re-sending an unchanged policy is an error rather than a no-op.
                            if (policyOld == policyToAdd)
                            {
                                throw new ManageabilitySystemDefenseException(@"policy " + policyOld.Name + @" was not changed", "CreateOrUpdatePolicies", MachineAddress, SDFailures.PolicyNotChanged, string.Empty, policyOld.Name);
                            }

                            // Two stored policies sharing one name make it unclear which one to
                            // replace, so the call stops instead of picking one.
                            if (equivalentOldPolicy != null)
                            {
                                throw new ManageabilitySystemDefenseException(@"policy " + policyOld.Name + @" appeares more than once in the AMT", "CreateOrUpdatePolicies", MachineAddress, SDFailures.PolicyAppearesMoreThanOnce, string.Empty, policyOld.Name);
                            }

                            equivalentOldPolicy = policyOld;
                        }
                    }

                    // if there is an old policy with the same name, remove it from the list
                    if (equivalentOldPolicy != null)
                    {
                        // Replacing by name keeps the merged list at one entry per name. For
                        // example, stored {A, B} plus new {B', C} gives {A, B', C}.
                        oldPolicies.Remove(equivalentOldPolicy);
                    }

                    // New and updated policies are both appended, so the merged count grows only
                    // for names not already stored.
                    oldPolicies.Add(policyToAdd);

                }


                // count the number of filters that will be created
                Collection<UserFilter> filteres = new Collection<UserFilter>();
                // Each policy needs extra filters on top of its own. Two are for the enable and
                // disable event log, and one more is needed when anti-spoofing is on.
                int numTracers = 0;
                // Counting runs over the merged list, so the limits apply to everything the
                // machine will hold, not only to the new policies.
                foreach (var p in oldPolicies)
                {
                    // For example, three policies, one with anti-spoofing, give 3 × 2 + 1 = 7
                    // extra filters.
                    numTracers = numTracers + 2; // 2 filters for the enable/disable event log
                    if (p.antiSpoofingSupport != AntiSpoofingSupport.Off)
                    {
                        numTracers = numTracers + 1;
                    }

                    // add all unique filters
                    foreach (var f in p.Filters)
                    {
                        // A filter shared by several policies is counted once. Sameness follows
                        // UserFilter equality, and the Both filters have already been split into
                        // two.
                        if (!filteres.Contains(f))
                        {
                            filteres.Add(f);
                        }
                    }
                }

                // verify that the number of policies and filters does not exceed the limits
                GeneralSystemDefenseCapabilities currentGeneralCapabilities = this._systemDefenseInternal.GetGeneralCapabilities();

                // The limits come from the machine on every call rather than from a cached value,
                // because they depend on the connected hardware.
                if (oldPolicies.Count > currentGeneralCapabilities.MaxSupportedPolicies)
                {
                    throw new ManageabilitySystemDefenseException("The number of policies is limited to " + currentGeneralCapabilities.MaxSupportedPolicies.ToString(), "CreateOrUpdatePolicies", MachineAddress, SDFailures.AMTCapabilitiesLimitation, string.Empty, string.Empty);
                }
                // Unique user filters and the extra filters share one limit. For example, 10
                // unique filters plus 7 extra filters need a MaxSupportedFilters of at least 17.
                if (filteres.Count + numTracers > currentGeneralCapabilities.MaxSupportedFilters)
                {
                    throw new ManageabilitySystemDefenseException("The number of filters is limited to " + currentGeneralCapabilities.MaxSupportedFilters.ToString(), "CreateOrUpdatePolicies", MachineAddress, SDFailures.AMTCapabilitiesLimitation, string.Empty, string.Empty);
                }

                // Writes start only after every check has passed. If one write fails, the policies
                // written before it stay on the machine.
                foreach (var policy in newPolicies)
                {
                    // Policies are written in the caller's order. Each policy now holds split
                    // Outgoing and Incoming filters in place of Both.
                    this._systemDefenseInternal.CreateOrUpdatePolicy(policy);
                }
            }
            catch (ManageabilitySystemDefenseException e)
            {
                // The exception is rethrown with this method's name as the operation and with the
                // original failure, tip, status and policy name.
                // ManageabilityIllegalInputException is not caught here and reaches the caller
                // unchanged.
                throw new ManageabilitySystemDefenseException(e.Message, "CreateOrUpdatePolicies", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }
              

        /// <summary>
        /// Deletes policy corresponding to the given policy name.
        /// If default policy is deleted, the related bit is also cleared.
        /// If it is enabled in one or more user policies, and not forced
        /// to delete, it will not be deleted.
        /// </summary>
        /// <param name="policyName">Name of the policy to delete.</param>
        /// <param name="forceDeleteAll">Force deletion of user policies.</param>
        public void DeletePolicy(string policyName, bool forceDeleteAll)
        {

            try
            {
                // Whether a default or enabled policy may be removed is decided by the internal
                // implementation, based on forceDeleteAll.
                this._systemDefenseInternal.DeletePolicy(policyName, forceDeleteAll);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                // The failure is rethrown under the public method name so the caller sees
                // "DeletePolicy" whichever internal step failed.
                throw new ManageabilitySystemDefenseException(e.Message, "DeletePolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        /// <summary>
        /// Deletes policy corresponding to the given policy name.
        /// If default policy is deleted, the related bit is also cleared.
        /// If it is enabled in one or more user policies, it will not be deleted.
        /// </summary>
        /// <param name="policyName">Name of the policy to delete.</param>
        public void DeletePolicy(string policyName)
        {
            // This overload never forces deletion, so a policy still enabled in a user policy is
            // kept.
            DeletePolicy(policyName, false);
        }

        /// <summary>
        /// Deletes policy corresponding to the given policy id.
        /// If default policy is deleted, the related bit is also cleared.
        /// If it is enabled in one or more user policies, it will not be deleted.
        /// </summary>
        /// <param name="policyID">ID of the policy to delete.</param>
        public void DeletePolicy(uint policyID)
        {
            try
            {
                this._systemDefenseInternal.DeletePolicy(policyID);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                throw new ManageabilitySystemDefenseException(e.Message, "DeletePolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        /// <summary>
        /// Returns an array of all policies on the AMT.
        /// </summary>
        /// <returns>All existing policies.</returns>
        public Collection<Policy> GetAllPolicies()
        {
            try
            {
                // Other methods here call this as well, so a failure raised inside
                // CreateOrUpdatePolicies is rethrown twice and ends up labelled with that outer
                // method's name.
                return this._systemDefenseInternal.GetAllPolicies();
            }
            catch (ManageabilitySystemDefenseException e)
            {
                throw new ManageabilitySystemDefenseException(e.Message, "GetAllPolicies", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        /// <summary>
        /// Deletes all policies in the policy mechanism.
        /// </summary>
        public void DeleteAllPolicies()
        {
            try
            {
                this._systemDefenseInternal.DeleteAllPolicies();
            }
            catch (ManageabilitySystemDefenseException e)
            {
                throw new ManageabilitySystemDefenseException(e.Message, "DeleteAllPolicies", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }

        }


        /// <summary>
        /// Enables policies on the enabling interfaces.
        /// </summary>
        /// <param name="policyName">The user policy name to enable.</param>
        /// <param name="interfaceToEnable">The network interface to be enabled on.</param>
        public void EnableUserPolicy(string policyName, NetworkInterface interfaceToEnable)
        {
            // A combined value such as Wired | Wireless is checked one interface at a time. This
            // check is outside the try block, so ManageabilityIllegalInputException is thrown
            // before any call to the machine.
            foreach (NetworkInterface inetworkInterface in SDConvertor.SplitNetworkInterface(interfaceToEnable))
            {
                if (!Enum.IsDefined(typeof(NetworkInterface), inetworkInterface))
                {
                    throw new ManageabilityIllegalInputException(@"interfaceToEnable must be one of the NetworkInterface enum");
                }
            }
            // Each step has its own try block, so the capability check, the interface check and
            // the enable can each map their failures differently.
            try
            {
                // check that the policy can be enabled
                if (!this._systemDefenseInternal.CanBeEnabledPolicy(this._systemDefenseInternal.GetPolicy(policyName), interfaceToEnable, false))
                {
                    throw new ManageabilitySystemDefenseException("policy " + policyName + " cannot be enabled to " + interfaceToEnable.ToString() + " due to the AMT capabilities", "EnableUserPolicy", MachineAddress, SDFailures.AMTCapabilitiesLimitation, string.Empty, policyName);
                }
            }
            catch (ManageabilitySystemDefenseException e)
            {
                // The lan-less case is found by matching the message text, so changing that text
                // elsewhere stops this mapping. The original exception becomes the inner
                // exception.
                if (e.Message.Contains(@"The wired interface doesn't exist in a lan-less machine."))
                {
                    throw new ManageabilitySystemDefenseException(@"Cannot enable the " + interfaceToEnable.ToString().ToLower() + @" user policy.",
						"EnableUserPolicy", MachineAddress, e.Failure, e.Tip, e, e.PolicyName);
                }
                // Other capability failures, including the one thrown just above, keep their
                // original stack and operation name.
                throw;
            }

            try
            {
                // The interface is checked only after the policy has passed the capability check,
                // so a capability error is reported ahead of a missing-interface error.
                this._systemDefenseInternal.CheckNetworkInterface(interfaceToEnable);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                throw new ManageabilitySystemDefenseException(e.Message, "EnableUserPolicy", MachineAddress, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }

            try
            {
                // Passing false marks this as a user-policy enable; EnableDefaultPolicy passes
                // true.
                this._systemDefenseInternal.EnableUserPolicy(policyName, interfaceToEnable, false);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                throw new ManageabilitySystemDefenseException(e.Message, "EnableUserPolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        /// <summary>
        /// Disables all existing user policies on the enabling interfaces.
        /// </summary>
        /// <param name="interfaceToDisable">The network interface to be disabled.</param>
        public void DisableUserPolicy(NetworkInterface interfaceToDisable)
        {
            try
            {
                // Here the input check is inside the try block. The catch handles only
                // ManageabilitySystemDefenseException, so ManageabilityIllegalInputException still
                // passes through unchanged.
                foreach (NetworkInterface inetworkInterface in SDConvertor.SplitNetworkInterface(interfaceToDisable))
                {
                    if (!Enum.IsDefined(typeof(NetworkInterface), inetworkInterface))
                    {
                        throw new ManageabilityIllegalInputException(@"interfaceToDisable must be one of the NetworkInterface enum");
                    }
                }
                this._systemDefenseInternal.CheckNetworkInterface(interfaceToDisable);
                this._systemDefenseInternal.DisableUserPolicy(interfaceToDisable, false);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                // The lan-less case is matched on message text, and the original exception is kept
                // as the inner exception so its details are not lost.
                if (e.Message.Contains(@"The wired interface doesn't exist in a lan-less machine."))
                {
                    throw new ManageabilitySystemDefenseException(@"Failed to disable the user policy of the " + interfaceToDisable.ToString().ToLower() + " interface.", 
						"DisableUserPolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e, e.PolicyName);
                }
                throw new ManageabilitySystemDefenseException(e.Message, "DisableUserPolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        /// <summary>
        /// Enables policies on the enabling interfaces.
        /// If default policy is enabled, user policies are not processesed.
        /// </summary>
        /// <param name="policyName">The policy name from the defaults list to enable.</param>
        /// <param name="interfaceToEnable">The network interface to be enabled on.</param>
        public void EnableDefaultPolicy(string policyName, NetworkInterface interfaceToEnable)
        {
            try
            {
                foreach (NetworkInterface inetworkInterface in SDConvertor.SplitNetworkInterface(interfaceToEnable))
                {
                    if (!Enum.IsDefined(typeof(NetworkInterface), inetworkInterface))
                    {
                        throw new ManageabilityIllegalInputException(@"interfaceToEnable must be one of the NetworkInterface enum");
                    }
                }
                this._systemDefenseInternal.CheckNetworkInterface(interfaceToEnable);
                // The same internal call as for user policies, with true selecting the default
                // policy list.
                this._systemDefenseInternal.EnableUserPolicy(policyName, interfaceToEnable, true);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                Exception newInner = e.InnerException;
                string failureString;
                // Only the lan-less message is replaced. Every other failure keeps its own message
                // and inner exception.
                if (e.Message.Contains(@"The wired interface doesn't exist in a lan-less machine."))
                {
                    failureString = @"Failed to enable the default policy on the wired interface.";
                    newInner = e;
                }
                else
                {
                    failureString = e.Message;
                }
                throw new ManageabilitySystemDefenseException(failureString, "EnableDefaultPolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, newInner, e.PolicyName);
            }
        }

        /// <summary>
        /// Disables the default policy on the enabling interface.
        /// </summary>
        /// <param name="interfaceToDisable">The network interface to be disabled.</param>
        public void DisableDefaultPolicy(NetworkInterface interfaceToDisable)
        {
            try
            {
                foreach (NetworkInterface inetworkInterface in SDConvertor.SplitNetworkInterface(interfaceToDisable))
                {
                    if (!Enum.IsDefined(typeof(NetworkInterface), inetworkInterface))
                    {
                        throw new ManageabilityIllegalInputException(@"interfaceToDisable must be one of the NetworkInterface enum");
                    }
                }
                this._systemDefenseInternal.CheckNetworkInterface(interfaceToDisable);
                // Passing true disables the default policy; DisableUserPolicy passes false.
                this._systemDefenseInternal.DisableUserPolicy(interfaceToDisable, true);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                if (e.Message.Contains(@"The wired interface doesn't exist in a lan-less machine."))
                {
                    throw new ManageabilitySystemDefenseException(@"Failed to disable the default policy on the wired interface.",
						"DisableDefaultPolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e, e.PolicyName);
                }
                throw new ManageabilitySystemDefenseException(e.Message, "DisableDefaultPolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        /// <summary>
        /// Gets the statistics on the given interface
        /// </summary>
        /// <param name="networkInterface">The interface to get statistics on.</param>
        public Dictionary<Filter, PolicyStatistics> GetStatistics(NetworkInterface networkInterface)
        {
            try
            {
                // A single defined enum value is required here, so a combined value such as Wired
                // | Wireless is rejected, unlike in the enable and disable methods, provided the
                // enum does not define that combination as a named member.
                if (!Enum.IsDefined(typeof(NetworkInterface), networkInterface))
                {
                    throw new ManageabilityIllegalInputException(@"networkInterface must be one of the NetworkInterface enum");
                }
                this._systemDefenseInternal.CheckNetworkInterface(networkInterface);
                return this._systemDefenseInternal.GetStatistics(networkInterface);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                if (e.Message.Contains(@"The wired interface doesn't exist in a lan-less machine."))
                {
                    throw new ManageabilitySystemDefenseException(@"Failed to get the statistics of the wired interface.",
						"GetStatistics", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e, e.PolicyName);
                }
                throw new ManageabilitySystemDefenseException(e.Message, "GetStatistics", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        /// <summary>
        /// Resets the statistics on the given interfaces
        /// </summary>
        /// <param name="networkInterface">The interface to reset statistics on.</param>
        public void ResetStatistics(NetworkInterface networkInterface)
        {
            try
            {
                if (!Enum.IsDefined(typeof(NetworkInterface), networkInterface))
                {
                    throw new ManageabilityIllegalInputException(@"networkInterface must be one of the NetworkInterface enum");
                }
                // The interface is checked before resetting, so nothing is reset on a machine
                // missing that interface.
                this._systemDefenseInternal.CheckNetworkInterface(networkInterface);
                this._systemDefenseInternal.ResetStatistics(networkInterface);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                throw new ManageabilitySystemDefenseException(e.Message, "ResetStatistics", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        /// <summary>
        /// Gets the current enabled policy on the AMT SD mechanism.
        /// returns null if there is no enabled policy.
        /// </summary>
        /// <param name="networkInterface">The interface to get policy on.</param>
        /// <param name="source">get enabling or active policy</param>
        public Policy GetEnabledPolicy(NetworkInterface networkInterface, EnablingSource source)
        {

            try
            {
                if (!Enum.IsDefined(typeof(NetworkInterface), networkInterface))
                {
                    throw new ManageabilityIllegalInputException(@"networkInterface must be one of the NetworkInterface enum");
                }
                // No interface check against the machine is made here, unlike in GetActivePolicy.
                // Only the enum values are validated.
                if (!Enum.IsDefined(typeof(EnablingSource), source))
                {
                    throw new ManageabilityIllegalInputException(@"source must be one of the EnablingSource enum");
                }
                // The result is null when no policy is enabled on the interface.
                return this._systemDefenseInternal.GetEnabledPolicy(networkInterface, source);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                throw new ManageabilitySystemDefenseException(e.Message, "GetEnabledPolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        /// <summary>
        /// Gets the current active policy on the AMT SD mechanism and the enabling source.
        /// </summary>
        /// <param name="networkInterface">The interface to get policy on.</param>
        /// <param name="source">Whether the enabling source is the DefaultPolicyBit or Policy List.</param>
        public Policy GetActivePolicy(NetworkInterface networkInterface, out EnablingSource source)
        {
            try
            {
                if (!Enum.IsDefined(typeof(NetworkInterface), networkInterface))
                {
                    throw new ManageabilityIllegalInputException(@"networkInterface must be one of the NetworkInterface enum");
                }
                this._systemDefenseInternal.CheckNetworkInterface(networkInterface);
                // The source is set only when the call returns normally. When an exception is
                // thrown the caller gets no value.
                return this._systemDefenseInternal.GetActivePolicy(networkInterface, out source);
            }
            catch (ManageabilitySystemDefenseException e)
            {
                if (e.Message.Contains(@"The wired interface doesn't exist in a lan-less machine."))
                {
                    throw new ManageabilitySystemDefenseException(@"Failed to get the active policy", "GetActivePolicy", e.MachineOrigin, e.Failure, e.Tip, e, e.PolicyName);
                }
                throw new ManageabilitySystemDefenseException(e.Message, "GetActivePolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException, e.PolicyName);
            }
        }

        #endregion PolicyStore methods implementation

        #region IDisposable methods implementation

        /// <summary>
        /// Internal Dispose implementation.
        /// </summary>
        /// <param name="disposing">If true, called from Dispose, else called from Finalize.</param>
        protected virtual void Dispose(bool disposing)
        {
            // There is nothing to release, because this class holds no unmanaged resources.
            if (!this._disposed)
            {
                // not much here... scripting objects don't need to be released.
            }
        }

        /// <summary>
        /// Releases all resources used by this instance using Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer call is suppressed here, which matches the Dispose(bool) pattern.
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable methods implementation

        #region Private Functions

        /// <summary>
        /// Validate that the policy can be created in the given AMT.
        /// </summary>
        /// <param name="policy">The policy to validate.</param>
        private void ValidatePolicy(Policy policy)
        {
            // Only TCP filters carry flags. Other filter types pass this loop unchecked.
            foreach (UserFilter filter in policy.Filters)
            {
                TCPFilter tcpFilter = filter as TCPFilter;
                if(tcpFilter != null)
                {
                    // check the TCP flags
                    if ((tcpFilter.FlagsOn & TCPFlag.NS) != 0 || (tcpFilter.FlagsOff & TCPFlag.NS) != 0)
                    {
                        if(!this._systemDefenseInternal.SupportsNSFlag())
                        {
                            throw new ManageabilitySystemDefenseException(@"Policy " + policy.Name + @" has a filter with NS flag, that is not implemented in the AMT", "ValidatePolicy", MachineAddress, SDFailures.NotSupported, string.Empty, policy.Name);
                        }
                    }

                    // CWR and ECNE share one support check, but each is reported with its own
                    // message.
                    if ((tcpFilter.FlagsOn & TCPFlag.CWR) != 0 || (tcpFilter.FlagsOff & TCPFlag.CWR) != 0)
                    {
                        if(!this._systemDefenseInternal.SupportsCWRandECNEFlag())
                        {
                            throw new ManageabilitySystemDefenseException(@"Policy " + policy.Name + @" has a filter with CWR flag, that not supported in AMT release 3.2", "ValidatePolicy", MachineAddress, SDFailures.NotSupported, string.Empty, policy.Name);
                        }
                    }

                    if ((tcpFilter.FlagsOn & TCPFlag.ECNE) != 0 || (tcpFilter.FlagsOff & TCPFlag.ECNE) != 0)
                    {
                        if(!this._systemDefenseInternal.SupportsCWRandECNEFlag())
                        {
                            throw new ManageabilitySystemDefenseException(@"Policy " + policy.Name + @" has a filter with ENCE flag, that not supported in AMT release 3.2", "ValidatePolicy", MachineAddress, SDFailures.NotSupported, string.Empty, policy.Name);
                        }
                    }
                }
            }

            // check anti spoofing support
            if (policy.antiSpoofingSupport == AntiSpoofingSupport.OnWithoutCountingOrEventOnMatch)
            {
                if(!this._systemDefenseInternal.SupportsAntiSpoffing4())
                {
                    throw new ManageabilitySystemDefenseException(@"Policy " + policy.Name + @" has AntiSpoofingSupport.OnWithoutCountingOrEventOnMatch that supported in Intel AMT Release 6.0 and later releases", "ValidatePolicy", MachineAddress, SDFailures.NotSupported, string.Empty, policy.Name);
                }
            }

            // check that the policy can be enabled
            if (!this._systemDefenseInternal.CanBeEnabledPolicy(policy, this._systemDefenseInternal.GetEnabledNetworkInterfaces(), true))
            {
                throw new ManageabilitySystemDefenseException(@"Policy " + policy.Name + " cannot be enabled due to the AMT capabilities", "ValidatePolicy", MachineAddress, SDFailures.AMTCapabilitiesLimitation, string.Empty, policy.Name);
            }
        }
        #endregion Private Functions
    }
}
