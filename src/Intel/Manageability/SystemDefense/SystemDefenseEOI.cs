/*
 * Manages firewall policies and packet filters on a remote device through a SOAP circuit-breaker
 * service. It creates, lists, deletes, enables and disables policies, and reads capabilities and
 * per-filter statistics. Two lazily loaded lists mirror the device's policies and filters, and
 * null means "not loaded yet". Methods that change the device also patch these lists in place.
 * Nearly every catch block calls ResetPolicies to drop both lists, so the next read enumerates the
 * device again instead of trusting a possibly stale copy. Device records become public Policy and
 * Filter objects through EOISDConvertor.
 */
using System;
using Intel.Manageability.Enumerations;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Exceptions;
using Intel.Manageability.TransferObjectModel;
using System.Collections.ObjectModel;
using Intel.Manageability.Services.Public;
using Intel.Manageability.Impl;
using System.Collections.Generic;
using Intel.Manageability.SystemDefense;
using CircuitBreakerInterface;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// Implements the internal system-defense contract for one connected device. An instance holds
    /// one SOAP service object and the two caches, and Dispose releases that service.
    /// </summary>
    class SystemDefenseEOI : ISystemDefenseInternal, IDisposable
    {
        /// <summary>
        /// SOAP proxy that every device call goes through. It is set up in the constructor with the
        /// connection info of the context, and it is disposed once by Dispose(bool).
        /// </summary>
        private CircuitBreakerService systemDefenseService;
        /// <summary>
        /// Host name of the connection. It is used only to build exception messages and the machine
        /// field of ManageabilitySystemDefenseException.
        /// </summary>
        private string machineAddress;
        /// <summary>
        /// Firmware major version copied from the context. It is passed to the SystemDefenseManager
        /// feature checks for CWR/ECE flags and anti-spoofing.
        /// </summary>
        private int majorVersion;
        private int minorVersion;
        /// <summary>
        /// Owning context. The feature-check methods cast its SystemDefense property to
        /// SystemDefenseManager to delegate to it.
        /// </summary>
        AMTInstanceManager amt;

        /// <summary>
        /// Cached policy enumeration. Null means not loaded. GetAllAMTPolicies fills it, and
        /// CreateOrUpdatePolicy and DeletePolicy keep it in step with the device.
        /// </summary>
        private List<CircuitBreakerPolicyInfoType> _AMTPolicies;
        /// <summary>
        /// Cached filter enumeration with the same null-means-unloaded rule. GetAllAMTFilters fills
        /// it, and CreateFilter and DeleteFilter update it.
        /// </summary>
        private List<CircuitBreakerFilterInfoType> _AMTFilters;

        //network interface type
        private const UInt32 WIRED = 0;
        /// <summary>
        /// Hardware IDs the device reports for each interface. Every interface mapping below sends
        /// Wired to 0 and any other NetworkInterface value to 1.
        /// </summary>
        private const UInt32 WIRELESS = 1;

        //system filters handels
        private const UInt32 ANTI_SPOFFING_FILTER = 0xfffffffa;
        /// <summary>
        /// Fixed filter handles the device uses for its built-in filters. ParseStatistics checks
        /// for these three values to choose system-filter conversion over a per-handle lookup.
        /// </summary>
        private const UInt32 TX_ELSE_FILTER = 0xfffffffd;
        private const UInt32 RX_ELSE_FILTER = 0xfffffffc;
        /// <summary>
        /// Handle value that means "no policy". It is compared against the handle returned by the
        /// statistics call. It is also used as the initial active handle and as the out value when
        /// no filter is found.
        /// </summary>
        private const UInt32 NO_POLICY_IS_ACTIVE = 0xffffffff;

        /// <summary>
        /// Binds a new SOAP service to the context's connection and copies the version numbers and
        /// host name out of the context. It makes no device call, so errors surface on first use.
        /// </summary>
        public SystemDefenseEOI(AMTInstanceManager context)
        {
            systemDefenseService = new CircuitBreakerService();
            HLAPI.General.SOAPConnection.SOAPServiceInit(systemDefenseService, context.ConnectionInfoEX);
            this.majorVersion = context.MajorVersion;
            this.minorVersion = context.MinorVersion;
            machineAddress = context.WsManClient.Connection.Host;
            amt = context;
        }

        /// <summary>
        /// Drops both caches without touching the device. The next read of either list enumerates
        /// the device again, so any method can call this after a failure to avoid acting on a
        /// half-updated copy.
        /// </summary>
        public void ResetPolicies()
        {
            _AMTPolicies = null;
            _AMTFilters = null;
        }

        /// <summary>
        /// Builds the public view of every policy. The policy list comes from the cache, but each
        /// policy's filters are fetched from the device one handle at a time through
        /// GetFiltersList. A policy with three filters therefore costs three CbFilterGet calls.
        /// </summary>
        public Collection<Policy> GetAllPolicies()
        {
            List<CircuitBreakerPolicyInfoType> allAMTPolicies = GetAllAMTPolicies();
            Collection<Policy> collection = new Collection<Policy>();
            foreach (CircuitBreakerPolicyInfoType policyInfo in allAMTPolicies)
                collection.Add(EOISDConvertor.FromAMTPolicyToPolicy(policyInfo, GetFiltersList(policyInfo.Policy.FilterCreationHandles)));

            return collection;
        }

        /// <summary>
        /// Returns the single policy with this exact name. GetPolicyByName throws when there are
        /// zero or several matches, and its filters are read fresh from the device.
        /// </summary>
        public Policy GetPolicy(string policyName)
        {
            CircuitBreakerPolicyInfoType policy = GetPolicyByName(policyName);
            return EOISDConvertor.FromAMTPolicyToPolicy(policy, GetFiltersList(policy.Policy.FilterCreationHandles));
        }

        /// <summary>
        /// Deletes every device filter whose handle is listed by no cached policy. The used set is
        /// gathered from the policy cache, so a stale policy cache could keep a filter that is
        /// really unused.
        /// </summary>
        public void DeleteUnUsedFilters()
        {
            List<CircuitBreakerFilterInfoType> allFilter = new List<CircuitBreakerFilterInfoType>(GetAllAMTFilters());
            // Handles can repeat across policies. Contains only asks whether a handle is present,
            // so duplicates do no harm.
            Collection<UInt32> usedFilters = GetUsedFilters();
            // The loop walks a copy because DeleteFilter removes entries from the cached list.
            foreach (CircuitBreakerFilterInfoType filter in allFilter)
            {
                if (!usedFilters.Contains(filter.FilterCreationHandle))
                {
                    DeleteFilter(filter.FilterCreationHandle);
                }
            }
        }

        /// <summary>
        /// Replaces any same-named policy with a new one built from the public Policy and returns
        /// the new device handle. It throws if the name already appears more than once. The old
        /// policy is deleted first, and its filters go with it through the private DeletePolicy.
        /// </summary>
        public UInt32 CreateOrUpdatePolicy(Policy policy)
        {
            Collection<CircuitBreakerPolicyInfoType> policyWithTheName = GetAllPoliciesByName(policy.Name);
            if (policyWithTheName.Count > 1)
                throw new ManageabilitySystemDefenseException("There are more than one policy with the name " + policy.Name, "CreateOrUpdatePolicy", machineAddress, SDFailures.PolicyAppearesMoreThanOnce, string.Empty, policy.Name);
            else if (policyWithTheName.Count == 1)
                DeletePolicy(policyWithTheName[0].PolicyCreationHandle);

            // Copies the name, precedence, anti-spoofing setting and the default RX/TX actions.
            // These defaults apply to packets no listed filter matches.
            CircuitBreakerPolicyType amtPolicy = new CircuitBreakerPolicyType();
            amtPolicy.PolicyName = policy.Name;
            amtPolicy.PolicyPrecedence = policy.Precedence;
            amtPolicy.AntiSpoofingFilter = EOISDConvertor.GetAntiSpoofingFilter(policy.antiSpoofingSupport);
            amtPolicy.DefaultRXFilter = new CircuitBreakerDefaultFilterType();
            amtPolicy.DefaultRXFilter.ActionCount = policy.RxFilter.DefaultCount;
            amtPolicy.DefaultRXFilter.ActionDrop = policy.RxFilter.DefaultDrop;
            amtPolicy.DefaultRXFilter.ActionEventOnMatch = policy.RxFilter.DefaultMatchEvent;
            amtPolicy.DefaultTXFilter = new CircuitBreakerDefaultFilterType();
            amtPolicy.DefaultTXFilter.ActionCount = policy.TxFilter.DefaultCount;
            amtPolicy.DefaultTXFilter.ActionDrop = policy.TxFilter.DefaultDrop;
            amtPolicy.DefaultTXFilter.ActionEventOnMatch = policy.TxFilter.DefaultMatchEvent;
            // The handle array has one slot per user filter, in the same order as policy.Filters.
            amtPolicy.FilterCreationHandles = new UInt32[policy.Filters.Count];

            uint handle;
            UInt32 status;
            for (int i = 0; i < policy.Filters.Count; i++)
            {
                // An identical filter already on the device is reused by handle. Otherwise a new
                // one is created. FindFilterHandle loads the filter cache first, which
                // CreateFilter needs when it appends to that list.
                if (FindFilterHandle(policy.Filters[i], out handle))
                    amtPolicy.FilterCreationHandles.SetValue(handle, i);
                else
                    amtPolicy.FilterCreationHandles.SetValue(CreateFilter(policy.Filters[i]), i);
            }

            try
            {
                uint policyHandle;
                //Execute SOAP request
                status = systemDefenseService.CbPolicyCreate(amtPolicy, out policyHandle);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }
                CircuitBreakerPolicyInfoType createdPolicy = new CircuitBreakerPolicyInfoType();
                createdPolicy.Policy = amtPolicy;
                createdPolicy.PolicyCreationHandle = policyHandle;
                // Appends to the policy cache. The cache was loaded by GetAllPoliciesByName at the
                // top of this method, so it is non-null here unless a later step cleared it.
                _AMTPolicies.Add(createdPolicy);
                return policyHandle;
            }
            catch (Exception e)
            {
                // Any failure in the create step drops both caches and wraps the error with the
                // policy name. Filter creation above runs outside this try and raises its own
                // wrapped exception.
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to create or update policy " + policy.Name + " to " + machineAddress + " ," + e.Message, "CreateOrUpdatePolicy", machineAddress, SDFailures.AMTFailure, string.Empty, e, policy.Name);
            }
        }

        /// <summary>
        /// Deletes policies by name. A missing name always throws. Several matches throw unless
        /// forceDeleteAll is true, in which case each one is deleted with its filters.
        /// </summary>
        public void DeletePolicy(string policyName, bool forceDeleteAll)
        {
            Collection<CircuitBreakerPolicyInfoType> policiesWithTheName = GetAllPoliciesByName(policyName);
            if (policiesWithTheName.Count == 0)
                throw new ManageabilitySystemDefenseException("Policy: " + policyName + " does not exist in " + machineAddress, "DeletePolicy", machineAddress, SDFailures.PolicyNotFound, string.Empty, policyName);
            else if (policiesWithTheName.Count > 1 && forceDeleteAll == false)
                throw new ManageabilitySystemDefenseException("There are more than one policy with the name " + policyName, "DeletePolicy", machineAddress, SDFailures.PolicyAppearesMoreThanOnce, string.Empty, policyName);

            // Loops over the separate collection returned by GetAllPoliciesByName. The private
            // DeletePolicy removing entries from the cache therefore does not change the sequence
            // being walked.
            foreach (CircuitBreakerPolicyInfoType policy in policiesWithTheName)
                DeletePolicy(policy);
        }

        /// <summary>
        /// Deletes by handle. It first reads the policy from the device to learn its filter
        /// handles, then hands the assembled record to the private DeletePolicy so those filters
        /// are removed as well.
        /// </summary>
        public void DeletePolicy(UInt32 policyHandle)
        {
            try
            {
                CircuitBreakerPolicyType tempPolicy;
                UInt32 status;
                //Execute SOAP request
                status = systemDefenseService.CbPolicyGet(policyHandle, out tempPolicy);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }
                CircuitBreakerPolicyInfoType deletedPolicy = new CircuitBreakerPolicyInfoType();
                deletedPolicy.Policy = tempPolicy;
                deletedPolicy.PolicyCreationHandle = policyHandle;
                // A failure inside the private DeletePolicy is already wrapped there, and the
                // catch below wraps it once more with the handle in the message.
                DeletePolicy(deletedPolicy);
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to delete policy " + policyHandle.ToString() + " from " + machineAddress + " : " + e.Message, "DeletePolicy", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
        }

        /// <summary>
        /// Clears the device completely. It deletes each cached policy with its filters, then any
        /// filters still left, and finally drops both caches.
        /// </summary>
        public void DeleteAllPolicies()
        {
            // Works on a copy because the private DeletePolicy removes entries from the cached
            // list during the loop.
            foreach (CircuitBreakerPolicyInfoType policy in new List<CircuitBreakerPolicyInfoType>(GetAllAMTPolicies()))
                DeletePolicy(policy);

            //delete all filters
            List<CircuitBreakerFilterInfoType> allFilters = new List<CircuitBreakerFilterInfoType>(GetAllAMTFilters());
            foreach (CircuitBreakerFilterInfoType filter in allFilters)
                DeleteFilter(filter.FilterCreationHandle);

            // Cache rebuild if needed
            ResetPolicies();
        }

        /// <summary>
        /// Reports the interfaces the device lists in its capabilities as a flag set. Example:
        /// entries with HardwareID 0 and 1 give Wired | Wireless. An empty capability array gives
        /// 0, and unknown IDs are ignored.
        /// </summary>
        public NetworkInterface GetEnabledNetworkInterfaces()
        {
            try
            {
                UInt32 maxSupportedPolicies, maxSupportedFilters;
                CircuitBreakerCapabilitiesType[] capabilities;
                UInt32 status;
                //Execute SOAP request
                status = systemDefenseService.CbQueryCapabilities(out maxSupportedPolicies, out maxSupportedFilters, out capabilities);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }

                NetworkInterface interfaces = 0;
                foreach (CircuitBreakerCapabilitiesType capability in capabilities)
                {
                    if (capability.HardwareID == WIRED)
                        interfaces = interfaces | NetworkInterface.Wired;
                    else if (capability.HardwareID == WIRELESS)
                        interfaces = interfaces | NetworkInterface.Wireless;
                }
                return interfaces;
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to get the capabilities from: " + machineAddress + " , " + e.Message, "GetEnabledNetworkInterfaces", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
        }

        /// <summary>
        /// Enables the uniquely named policy on one interface through a single-element
        /// hardware-policy array. Wired maps to ID 0 and every other value to ID 1. A policy-lookup
        /// failure is also caught here and rewrapped as an enable failure.
        /// </summary>
        public void EnableUserPolicy(string policyName, NetworkInterface interfaceToEnable, bool toDefault)
        {
            try
            {
                CircuitBreakerPolicyInfoType policy = GetPolicyByName(policyName);

                CircuitBreakerHardwarePolicyType[] policies = new CircuitBreakerHardwarePolicyType[1];
                policies[0] = new CircuitBreakerHardwarePolicyType();
                policies[0].HardwareID = (interfaceToEnable == NetworkInterface.Wired ? WIRED : WIRELESS);
                policies[0].PolicyCreationHandle = policy.PolicyCreationHandle;
                UInt32 status;
                CircuitBreakerHardwarePolicyType[] failed;

                //Execute SOAP request
                status = systemDefenseService.CbPolicyEnable(policies, out failed);

                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
            }
            catch (Exception e)
            {
                throw new ManageabilitySystemDefenseException("Failed to enable the policy: " + policyName + "to: " + machineAddress + " , " + e.Message, "EnableUserPolicy", machineAddress, SDFailures.AMTFailure, string.Empty, e, policyName);
            }
        }

        /// <summary>
        /// Disables the policy on the interface's hardware ID with a single device call, mapping
        /// the interface to an ID the same way as EnableUserPolicy.
        /// </summary>
        public void DisableUserPolicy(NetworkInterface interfaceToDisable, bool fromDefault)
        {
            try
            {
                UInt32 hardwareID = ((interfaceToDisable == NetworkInterface.Wired ? WIRED : WIRELESS));
                UInt32 status = systemDefenseService.CbPolicyDisable(hardwareID, true);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to disable the network interface: " + interfaceToDisable.ToString()
                    + "on" + machineAddress + " , " + e.Message, "DisableUserPolicy", machineAddress, SDFailures.AMTFailure, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Finds the policy that the given enabling source has enabled on one interface. The source
        /// enum value is cast to UInt16 as the device's source ID. The first listed entry whose
        /// hardware ID matches wins, and it is read fresh from the device rather than from the
        /// cache.
        /// </summary>
        public Policy GetEnabledPolicy(NetworkInterface networkInterface, EnablingSource source)
        {
            try
            {
                UInt32 status;
                CircuitBreakerHardwarePolicyType[] policies;

                //Execute SOAP request
                status = systemDefenseService.CbPolicyGetEnabled((UInt16)source, true, out policies);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }

                UInt32 hardwareID = (networkInterface == NetworkInterface.Wired ? WIRED : WIRELESS);
                foreach (CircuitBreakerHardwarePolicyType policy in policies)
                {
                    if (hardwareID == policy.HardwareID)
                    {
                        CircuitBreakerPolicyType amtPolicy;
                        status = systemDefenseService.CbPolicyGet(policy.PolicyCreationHandle, out amtPolicy);
                        if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                        {
                            throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                        }
                        CircuitBreakerPolicyInfoType cbPInfo = new CircuitBreakerPolicyInfoType();
                        cbPInfo.Policy = amtPolicy;
                        cbPInfo.PolicyCreationHandle = policy.PolicyCreationHandle;

                        Collection<CircuitBreakerFilterInfoType> filters = GetFiltersList(amtPolicy.FilterCreationHandles);

                        // Returning from inside the loop skips the fallback throw below. That
                        // throw is outside the try, so it reaches the caller as NoPolicyIsEnabled
                        // and is not rewrapped as an AMT failure.
                        return EOISDConvertor.FromAMTPolicyToPolicy(cbPInfo, filters);
                    }
                }
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to get the enabled policy on source" + source.ToString() +
                    " from " + machineAddress + " , " + e.Message, "GetEnabledPolicy", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
            throw new ManageabilitySystemDefenseException("There is no " + source.ToString() + " policy enabled on the " + machineAddress
                + " " + networkInterface.ToString() + " interface", "GetEnabledPolicy", machineAddress, SDFailures.NoPolicyIsEnabled, string.Empty, string.Empty);
        }

        /// <summary>
        /// Finds the policy currently in force on one interface and reports which enabling source
        /// put it there. It lists active policies with source 0 and flag false, takes the first
        /// entry for the interface, and passes that handle to GetSourceActivePolicy to work out the
        /// source.
        /// </summary>
        public Policy GetActivePolicy(NetworkInterface networkInterface, out EnablingSource source)
        {
            try
            {
                UInt32 status;
                CircuitBreakerHardwarePolicyType[] policies;

                //Execute SOAP request
                status = systemDefenseService.CbPolicyGetEnabled(0, false, out policies);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }

                // An empty list means nothing is active on any interface, so the method fails at
                // once. It does not go on to search by source.
                if (policies.Length == 0)
                {
                    throw new ManageabilityException("Active policy does not exists.");
                }

                // Stays at the no-policy sentinel when no entry matches the interface.
                // GetSourceActivePolicy then returns a policy only if some enabled policy carries
                // that same handle, and otherwise raises its no-active-policy exception.
                UInt32 activePolicyhandle = NO_POLICY_IS_ACTIVE;
                foreach (CircuitBreakerHardwarePolicyType policy in policies)
                {
                    if (((policy.HardwareID == WIRED) && (networkInterface == NetworkInterface.Wired)) ||
                        ((policy.HardwareID == WIRELESS) && (networkInterface == NetworkInterface.Wireless)))
                    {
                        activePolicyhandle = policy.PolicyCreationHandle;
                        break;
                    }
                }
                return GetSourceActivePolicy(activePolicyhandle, networkInterface, out source);
            }
            catch (Exception e)
            {
                ResetPolicies();
                // Every failure here, including those already wrapped by GetSourceActivePolicy, is
                // reported with the NoPolicyIsActive code.
                throw new ManageabilitySystemDefenseException("Failed to get the active policy from: " + machineAddress + " , " + e.Message, "GetActivePolicy", machineAddress, SDFailures.NoPolicyIsActive, string.Empty, e, string.Empty);
            }
        }

        /// <summary>
        /// Reads per-filter counters for the active policy on one interface without resetting them.
        /// The reset flag is false. A returned handle equal to the no-policy sentinel is turned
        /// into an error before parsing.
        /// </summary>
        public Dictionary<Filter, PolicyStatistics> GetStatistics(NetworkInterface networkInterface)
        {
            UInt32 status, policyHandel, activationTime, lastResetTime;
            CircuitBreakerFilterStatisticsType[] filterStatistics;
            UInt32 hardewareID = (networkInterface == NetworkInterface.Wired ? WIRED : WIRELESS);
            try
            {
                //Execute SOAP request
                status = systemDefenseService.CbPolicyGetActiveStatistics(hardewareID, false, out policyHandel, out activationTime, out lastResetTime, out filterStatistics);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }
                //if there is no active policy
                if (policyHandel == NO_POLICY_IS_ACTIVE)
                {
                    throw new ManageabilityException("Active policy does not exists. " + machineAddress);
                }
                return ParseStatistics(policyHandel, activationTime, lastResetTime, filterStatistics);
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to get the statistics of network interface: " + networkInterface.ToString()
                    + ",on Intel AMT " + machineAddress + ", " + e.Message, "GetStatistics", machineAddress, SDFailures.NoPolicyIsActive, string.Empty, e, string.Empty);
            }
        }

        /// <summary>
        /// Uses the same statistics call as GetStatistics but with the reset flag true. The call is
        /// made only for that side effect, and the returned counters and times are discarded.
        /// </summary>
        public void ResetStatistics(NetworkInterface networkInterface)
        {
            try
            {
                UInt32 status, policyHandel, activationTime, lastResetTime;
                CircuitBreakerFilterStatisticsType[] filterStatistics;
                UInt32 hardewareID = (networkInterface == NetworkInterface.Wired ? WIRED : WIRELESS);
                //Execute SOAP request
                status = systemDefenseService.CbPolicyGetActiveStatistics(hardewareID, true, out policyHandel, out activationTime, out lastResetTime, out filterStatistics);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to reset the statistics of network interface: " + networkInterface.ToString()+
                    " on "+machineAddress+" , "+e.Message, "ResetStatistics", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
        }

        /// <summary>
        /// Copies the per-protocol filter and counter limits of the first capability entry whose
        /// hardware ID matches the interface. If none matches, a default-constructed capabilities
        /// object is returned rather than an error.
        /// </summary>
        public NetworkInterfaceSystemDefenseCapabilities GetNetworkInterfaceCapabilities(NetworkInterface networkInterface)
        {
            try
            {
                UInt32 maxSupportedPolicies, maxSupportedFilters;
                CircuitBreakerCapabilitiesType[] capabilities;
                UInt32 status;
                //Execute SOAP request
                status = systemDefenseService.CbQueryCapabilities(out maxSupportedPolicies, out maxSupportedFilters, out capabilities);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }

                NetworkInterfaceSystemDefenseCapabilities c = new NetworkInterfaceSystemDefenseCapabilities();
                foreach (CircuitBreakerCapabilitiesType capability in capabilities)
                {
                    if (((capability.HardwareID == WIRED) && (networkInterface == NetworkInterface.Wired)) ||
                        ((capability.HardwareID == WIRELESS) && (networkInterface == NetworkInterface.Wireless)))
                    {
                        c.IPv4MaxTxFilters = capability.IPv4_MaxTxFilters;
                        c.IPv4MaxTxCounters = capability.IPv4_MaxTxCounters;
                        c.IPv4MaxRxFilters = capability.IPv4_MaxRxFilters;
                        c.IPv4MaxRxCounters = capability.IPv4_MaxRxCounters;
                        c.IPv4AntiSpoofingCapable = capability.IPv4_AntiSpoofingCapable;
                        c.IPv6MaxTxFilters = capability.IPv6_MaxTxFilters;
                        c.IPv6MaxTxCounters = capability.IPv6_MaxTxCounters;
                        c.IPv6MaxRxFilters = capability.IPv6_MaxRxFilters;
                        c.IPv6MaxRxCounters = capability.IPv6_MaxRxCounters;
                        c.IPv6AntiSpoofingCapable = capability.IPv6_AntiSpoofingCapable;
                        c.IPv6ToIPv4Ratio = capability.IPv6_To_IPv4_Ratio;
                        break;
                    }
                }
                return c;
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to get the capabilities from: " + machineAddress + " , " + e.Message, "GetNetworkInterfaceCapabilities", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
        }

        /// <summary>
        /// Returns only the device-wide limits on policy and filter counts from the capability
        /// query. The per-interface array is ignored here.
        /// </summary>
        public GeneralSystemDefenseCapabilities GetGeneralCapabilities()
        {
            try
            {
                UInt32 maxSupportedPolicies, maxSupportedFilters;
                CircuitBreakerCapabilitiesType[] capabilities;
                UInt32 status;
                //Execute SOAP request
                status = systemDefenseService.CbQueryCapabilities(out maxSupportedPolicies, out maxSupportedFilters, out capabilities);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }
                return new GeneralSystemDefenseCapabilities()
                {
                    MaxSupportedPolicies = maxSupportedPolicies,
                    MaxSupportedFilters = maxSupportedFilters
                };
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to get the capabilities from: " + machineAddress + " , " + e.Message, "GetGeneralCapabilities", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
        }

        /// <summary>
        /// The feature checks below delegate to the context's manager. The cast throws
        /// InvalidCastException if SystemDefense is not a SystemDefenseManager.
        /// </summary>
        public bool CanBeEnabledPolicy(Policy policy, NetworkInterface networkInterface, bool oneInterface)
        {
            return ((SystemDefenseManager)amt.SystemDefense).CanBeEnabledPolicy(policy, networkInterface, oneInterface);
        }

        public bool SupportsNSFlag()
        {
            return ((SystemDefenseManager)amt.SystemDefense).SupportsNSFlag();
        }

        public bool SupportsCWRandECNEFlag()
        {
            // The decision depends on the firmware major version captured in the constructor.
            return ((SystemDefenseManager)amt.SystemDefense).SupportsCWRandECNEFlag(this.majorVersion);
        }

        public bool SupportsAntiSpoffing4()
        {
            return ((SystemDefenseManager)amt.SystemDefense).SupportsAntiSpoffing4(this.majorVersion);
        }

        //Filter functions
        private UInt32 CreateFilter(UserFilter filter)
        {
            // Conversion happens outside the try, so a converter exception reaches the caller
            // unwrapped and the caches are left as they are.
            CircuitBreakerFilterType cbFilter = EOISDConvertor.FromUserFilterToAMTFilter(filter);
            try
            {
                UInt32 status, handle;
                //Execute SOAP request
                status = systemDefenseService.CbFilterCreate(cbFilter, out handle);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }
                CircuitBreakerFilterInfoType createdFilter = new CircuitBreakerFilterInfoType();
                createdFilter.Filter = cbFilter;
                createdFilter.FilterCreationHandle = handle;
                // The filter cache must already be loaded. CreateOrUpdatePolicy ensures this by
                // calling FindFilterHandle before any CreateFilter.
                _AMTFilters.Add(createdFilter);
                return handle;
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to create filter to: " + machineAddress + " , " + e.Message, "CreateFilter", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
        }

        /// <summary>
        /// Deletes one filter on the device and removes it from the cache if the cache is loaded.
        /// </summary>
        private void DeleteFilter(UInt32 filterHandel)
        {
            try
            {
                UInt32 status;
                //Execute SOAP request
                status = systemDefenseService.CbFilterDelete(filterHandel);

                if (status == (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    if (_AMTFilters != null)
                        _AMTFilters.Remove(_AMTFilters.Find(delegate(CircuitBreakerFilterInfoType x) { return x.FilterCreationHandle == filterHandel; }));
                }
                else if (status != 16)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to delete filter from " + machineAddress + " , " + e.Message, "DeleteFilter", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
        }

        //helper functions
        private List<CircuitBreakerPolicyInfoType> GetAllAMTPolicies()
        {
            // Enumerates only when the cache is null, so repeated calls cost one device request
            // until ResetPolicies or a failure clears the cache. The list returned is the cache
            // itself, so callers that delete while iterating must copy it.
            if (_AMTPolicies == null)
            {
                try
                {
                    UInt32 status;
                    CircuitBreakerPolicyInfoType[] policies;
                    //Execute SOAP request
                    status = systemDefenseService.CbPolicyEnumerate(out policies);

                    if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                    }

                    // The cache is assigned only after a successful status. A failed enumeration
                    // leaves it null for the next attempt.
                    _AMTPolicies = new List<CircuitBreakerPolicyInfoType>();
                    foreach (CircuitBreakerPolicyInfoType policy in policies)
                    {
                        _AMTPolicies.Add(policy);
                    }
                }
                catch (Exception e)
                {
                    ResetPolicies();
                    throw new ManageabilitySystemDefenseException("Failed to enumerate the policies from: " + machineAddress + " , " + e.Message, "GetAllAMTPolicies", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
                }
            }
            return _AMTPolicies;
        }

        /// <summary>
        /// Lazily enumerates filters under the same rules as GetAllAMTPolicies, returning the
        /// shared cached list.
        /// </summary>
        private List<CircuitBreakerFilterInfoType> GetAllAMTFilters()
        {
            if (_AMTFilters == null)
            {
                try
                {
                    UInt32 status;
                    CircuitBreakerFilterInfoType[] filters;
                    //Execute SOAP request
                    status = systemDefenseService.CbFilterEnumerate(out filters);
                    if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                    }

                    _AMTFilters = new List<CircuitBreakerFilterInfoType>();
                    foreach (CircuitBreakerFilterInfoType filter in filters)
                    {
                        _AMTFilters.Add(filter);
                    }
                }
                catch (Exception e)
                {
                    ResetPolicies();
                    throw new ManageabilitySystemDefenseException("Failed to get filters list from: " + machineAddress + " , " + e.Message, "GetAllAMTFilters", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
                }
            }
            return _AMTFilters;
        }

        /// <summary>
        /// Reads each handle's filter straight from the device and skips handles whose get fails. A
        /// null handle array yields an empty collection, so a policy with no filters converts
        /// cleanly.
        /// </summary>
        private Collection<CircuitBreakerFilterInfoType> GetFiltersList(UInt32[] handels)
        {
            Collection<CircuitBreakerFilterInfoType> collection = new Collection<CircuitBreakerFilterInfoType>();
            CircuitBreakerFilterType cbFilter = new CircuitBreakerFilterType();
            if (handels != null)
            {
                foreach (UInt32 i in handels)
                {
                    if (systemDefenseService.CbFilterGet(i, out cbFilter) == (uint)PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        CircuitBreakerFilterInfoType filter = new CircuitBreakerFilterInfoType();
                        filter.Filter = cbFilter;
                        filter.FilterCreationHandle = i;
                        collection.Add(filter);
                    }
                }
            }
            return collection;
        }

        /// <summary>
        /// Collects every cached policy with this name. String.Compare here is case-sensitive and
        /// culture-aware, so "Web" and "web" are different names. Two null names compare equal.
        /// </summary>
        private Collection<CircuitBreakerPolicyInfoType> GetAllPoliciesByName(String PolicyName)
        {
            List<CircuitBreakerPolicyInfoType> allAMTPolicies = GetAllAMTPolicies();
            Collection<CircuitBreakerPolicyInfoType> collection = new Collection<CircuitBreakerPolicyInfoType>();
            foreach (CircuitBreakerPolicyInfoType policy in allAMTPolicies)
            {

                if (String.Compare(policy.Policy.PolicyName, PolicyName) == 0)//string.compara <0 smaller ,0  equal, >0 bigger
                {
                    collection.Add(policy);
                }
            }
            return collection;
        }

        //return true if found the filter return is by refernce
        private bool FindFilterHandle(UserFilter filter, out UInt32 filterHandle)
        {
            List<CircuitBreakerFilterInfoType> filters = GetAllAMTFilters();
            foreach (CircuitBreakerFilterInfoType rcFilter in filters)
            {
                UserFilter f = EOISDConvertor.FromAMTFilterToUserFilter(rcFilter);
                if (f == filter)
                {
                    filterHandle = f.InstanceID;
                    return true;
                }
            }
            // The out parameter must be assigned. The sentinel value is meaningless here because
            // callers use the handle only when true is returned.
            filterHandle = NO_POLICY_IS_ACTIVE;
            return false;
        }

        // assuming we have policy
        private void DeletePolicy(CircuitBreakerPolicyInfoType policy)
        {
            try
            {
                UInt32 status;
                //Execute SOAP request
                status = systemDefenseService.CbPolicyDelete(policy.PolicyCreationHandle);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }

                // Cache rebuild if needed
                if (_AMTPolicies != null)
                    _AMTPolicies.Remove(_AMTPolicies.Find(delegate(CircuitBreakerPolicyInfoType x) { return x.PolicyCreationHandle == policy.PolicyCreationHandle; }));

                if (policy.Policy.FilterCreationHandles != null)
                {
                    foreach (UInt32 i in policy.Policy.FilterCreationHandles)
                        DeleteFilter(i);
                }
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to delete policy " + policy.PolicyCreationHandle.ToString() +
                    " from " + machineAddress + " : " + e.Message, "DeletePolicy", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
        }

        /// <summary>
        /// Flattens the filter handles of all cached policies into one collection and skips
        /// policies that list none. The same handle can appear once per policy that uses it.
        /// </summary>
        private Collection<UInt32> GetUsedFilters()
        {
            List<CircuitBreakerPolicyInfoType> allPolicies = GetAllAMTPolicies();
            Collection<UInt32> filters = new Collection<UInt32>();
            foreach (CircuitBreakerPolicyInfoType policy in allPolicies)
            {
                if (policy.Policy.FilterCreationHandles == null)
                    continue;
                foreach (UInt32 handle in policy.Policy.FilterCreationHandles)
                {
                    filters.Add(handle);
                }
            }
            return filters;
        }

        /// <summary>
        /// Resolves a name to exactly one cached policy. Zero matches throw PolicyNotFound, and two
        /// or more throw PolicyAppearesMoreThanOnce.
        /// </summary>
        private CircuitBreakerPolicyInfoType GetPolicyByName(String PolicyName)
        {
            Collection<CircuitBreakerPolicyInfoType> allPoliciesWithTheName = GetAllPoliciesByName(PolicyName);

            if (allPoliciesWithTheName.Count == 0)
            {
                throw new ManageabilitySystemDefenseException("Policy named " + PolicyName + " does not exist in " + machineAddress, "GetPolicyByName", machineAddress, SDFailures.PolicyNotFound, string.Empty, PolicyName);
            }
            else if (allPoliciesWithTheName.Count > 1)
            {
                throw new ManageabilitySystemDefenseException("There are more than one policy with the name " + PolicyName, "GetPolicyByName", machineAddress, SDFailures.PolicyAppearesMoreThanOnce, string.Empty, PolicyName);
            }
            return allPoliciesWithTheName[0];
        }

        /// <summary>
        /// Validates an interface before use. Reserved is always rejected. Otherwise the interface
        /// flag is ANDed with the enabled set, so asking for Wired when the device reports only
        /// Wireless gives 0 and throws NotEnabledNetworkInterface.
        /// </summary>
        public void CheckNetworkInterface(NetworkInterface networkInterface)
        {
            if (networkInterface == NetworkInterface.Reserved)
            {
                throw new ManageabilitySystemDefenseException("NetworkInterface.Reserved is not supported", "CheckEnabledNetworkInterface", machineAddress, SDFailures.NotSupported, string.Empty, string.Empty);
            }
            else
            {
                NetworkInterface capabilitities;
                try
                {
                    capabilitities = GetEnabledNetworkInterfaces();
                }
                catch (Exception e)
                {
                    ResetPolicies();
                    // Errors from GetEnabledNetworkInterfaces arrive already wrapped and are
                    // wrapped again here with the interface name.
                    throw new ManageabilitySystemDefenseException("Failed to get the interface " + networkInterface.ToString()+" from " + machineAddress + " : " + e.Message, "CheckEnabledNetworkInterface", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
                }

                if ((capabilitities & networkInterface) == 0)
                {
                    throw new ManageabilitySystemDefenseException("Network interface: " + networkInterface.ToString() + " does not enable on " + machineAddress, "CheckNetworkInterface", machineAddress, SDFailures.NotEnabledNetworkInterface, string.Empty, string.Empty);
                }
            }
        }

        /// <summary>
        /// Turns the raw statistics array into a map from Filter to counters. It fetches the active
        /// policy once so the three built-in filters can be described from its settings. Each user
        /// filter is fetched by its handle.
        /// </summary>
        private Dictionary<Filter, PolicyStatistics> ParseStatistics(UInt32 policyHandle, UInt32 activationTime, UInt32 lastResetTime, CircuitBreakerFilterStatisticsType[] filtersStatistics)
        {
            Dictionary<Filter, PolicyStatistics> systemDefenseFilterStatistics = new Dictionary<Filter, PolicyStatistics>();
            try
            {
                PolicyStatistics filterStatistics;
                UInt32 status;

                CircuitBreakerPolicyType policy = new CircuitBreakerPolicyType();
                // The policy is needed only for the built-in filters, but it is read before the
                // loop for every call.
                status = systemDefenseService.CbPolicyGet(policyHandle, out policy);
                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                }

                Filter filter;
                CircuitBreakerFilterType cbFilter;
                //filters
                foreach (CircuitBreakerFilterStatisticsType filterStat in filtersStatistics)
                {
                    //System filter
                    if ((filterStat.FilterCreationHandle == ANTI_SPOFFING_FILTER) || (filterStat.FilterCreationHandle == TX_ELSE_FILTER) || (filterStat.FilterCreationHandle == RX_ELSE_FILTER))
                    {
                        filter = EOISDConvertor.FromAMTSystemFilterToFilter(policy, filterStat.FilterCreationHandle);
                    }
                    else//User filter
                    {
                        status = systemDefenseService.CbFilterGet(filterStat.FilterCreationHandle, out cbFilter);
                        if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                        {
                            throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                        }
                        filter = EOISDConvertor.FromAMTFilterToUserFilter(new CircuitBreakerFilterInfoType()
                        {
                            Filter = cbFilter,
                            FilterCreationHandle = filterStat.FilterCreationHandle
                        });
                    }

                    //statistics
                    filterStatistics = new PolicyStatistics();
                    filterStatistics.ReadCount = filterStat.ReadCount;
                    filterStatistics.FilterMatched = filterStat.FilterMatched;
                    // Device times are seconds since 1970-01-01. For example, activationTime 86400
                    // becomes 1970-01-02 00:00. The DateTime is built without a kind, so the
                    // result has Kind Unspecified.
                    DateTime start = new DateTime(1970, 1, 1, 0, 0, 0);//The System Time as a 32-bit number in seconds since January 1, 1970
                    filterStatistics.ActivationTime = start.AddSeconds(activationTime);
                    DateTime last = new DateTime(1970, 1, 1, 0, 0, 0);
                    // Every entry in the map gets the same activation and reset times, because the
                    // device reports them once per policy.
                    filterStatistics.LastResetTime = last.AddSeconds(lastResetTime);

                    // Dictionary.Add throws ArgumentException if two entries produce equal Filter
                    // keys. That exception is caught below and wrapped like a device failure.
                    systemDefenseFilterStatistics.Add(filter, filterStatistics);
                }
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to get the statistics for " + machineAddress + " : " + e.Message, "ParseStatistics", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }

            return systemDefenseFilterStatistics;
        }

        /// <summary>
        /// Works out which enabling source owns the active handle by asking each source in turn for
        /// its enabled policies. The first source that has a policy for this interface with exactly
        /// that handle wins, and its converted policy is returned. If none does, the method throws
        /// NoPolicyIsActive.
        /// </summary>
        private Policy GetSourceActivePolicy(UInt32 activePolicyHandle, NetworkInterface networkInterface, out EnablingSource activePolicySource)
        {
            //Order by precedence
            List<EnablingSource> sources = new List<EnablingSource>() { EnablingSource.SystemDefense, EnablingSource.AgentPresence, EnablingSource.EnvironmentDetection, EnablingSource.Heuristic};
            try
            {
                UInt32 status;
                CircuitBreakerHardwarePolicyType[] policies;
                // The order of the sources list decides the answer when more than one source lists
                // the same handle. For example, SystemDefense is reported before Heuristic.
                foreach (EnablingSource source in sources)
                {
                    UInt32 sourceID = (UInt32)source;
                    //Execute SOAP request
                    status = systemDefenseService.CbPolicyGetEnabled((UInt16)sourceID, true, out policies);

                    if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                    }
                    foreach (CircuitBreakerHardwarePolicyType policy in policies)
                    {
                        if (((policy.HardwareID == WIRED) && (networkInterface == NetworkInterface.Wired)) ||
                            ((policy.HardwareID == WIRELESS) && (networkInterface == NetworkInterface.Wireless)))
                        {
                            if (policy.PolicyCreationHandle == activePolicyHandle)
                            {
                                CircuitBreakerPolicyType amtPolicy = new CircuitBreakerPolicyType();
                                //Execute SOAP request
                                status = systemDefenseService.CbPolicyGet(activePolicyHandle, out amtPolicy);

                                if (status != (uint)PT_STATUS.PT_STATUS_SUCCESS)
                                {
                                    throw new ManageabilityException("PT_STATUS = " + ((PT_STATUS)status).ToString());
                                }
                                CircuitBreakerPolicyInfoType cbPInfo = new CircuitBreakerPolicyInfoType();
                                cbPInfo.Policy = amtPolicy;
                                cbPInfo.PolicyCreationHandle = activePolicyHandle;
                                // The out parameter is assigned only on this return path. Every
                                // other path ends in an exception, which C# permits without
                                // assigning it.
                                activePolicySource = (EnablingSource)sourceID;
                                return EOISDConvertor.FromAMTPolicyToPolicy(cbPInfo, GetFiltersList(amtPolicy.FilterCreationHandles));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ResetPolicies();
                throw new ManageabilitySystemDefenseException("Failed to get the active policy from: " + machineAddress + " , " + e.Message, "GetSourceActivePolicy", machineAddress, SDFailures.AMTFailure, string.Empty, e, string.Empty);
            }
            throw new ManageabilitySystemDefenseException("There is no policy active on the " + machineAddress + " " + networkInterface.ToString() + " interface", "GetSourceActivePolicy", machineAddress, SDFailures.NoPolicyIsActive, string.Empty, string.Empty);
        }

        /// <summary>
        /// Makes Dispose idempotent, so a second call does nothing.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// Standard dispose pattern. The SOAP service is disposed only when called from Dispose(),
        /// and the flag is set either way so the body runs at most once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    systemDefenseService.Dispose();

                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the garbage collector not to run a finalizer for this object once it has been
            // disposed explicitly.
            GC.SuppressFinalize(this);
        }

    }
}
