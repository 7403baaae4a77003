/*
 * Reads and changes a device's System Defense setup over WS-Management, turning device instances
 * into Policy, Filter and capability objects and back. Policies and user filters are joined
 * through each policy's FilterCreationHandles. GetAMTFilters collects the filters by InstanceID,
 * and ToPolicy picks out the ones a policy names. Writing a policy goes in a fixed order: delete
 * the same-named policy and the filters only it used, reuse or create each filter, create the
 * policy, and then set its timeout on newer firmware. Bindings are association instances from a
 * port reference to a policy reference; they are found with a selector on the port and replaced by
 * delete-then-create. Every method shares the connection, host name and timeout flag set once in
 * the constructor, and every public call reads the device again.
 */
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// WS-Management calls for System Defense: policies (AMT_SystemDefensePolicy) and their user
    /// filters (AMT_IPHeadersFilter, AMT_Hdr8021Filter), the policy bindings of each network port,
    /// the capabilities and the statistics of the active policy. Nothing is cached: every call
    /// reads the device. Device failures are rethrown as ManageabilitySystemDefenseException with
    /// AMTFailure; the other System Defense failures pass through unchanged.
    /// </summary>
    internal class SystemDefenseWSMAN : CimFrameworkBase, ISystemDefenseInternal
    {
        /// <summary>
        /// Used for enumeration and creation, and in GetBindings to keep only the associations
        /// whose Dependent is a policy.
        /// </summary>
        private const string POLICY_CLASS = "AMT_SystemDefensePolicy";
        /// <summary>
        /// {0} takes a policy InstanceID as text. The resulting reference serves SetTimeout, the
        /// Dependent end of new bindings, and lookup by handle in DeletePolicy(uint).
        /// </summary>
        private const string POLICY_SQL = "SELECT * FROM AMT_SystemDefensePolicy WHERE InstanceID='{0}'";
        /// <summary>
        /// GetAMTFilters enumerates this class and the Ethernet class into one dictionary. If both
        /// classes held the same InstanceID, the Ethernet instance, read second, would replace the
        /// IP one.
        /// </summary>
        private const string IP_FILTER_CLASS = "AMT_IPHeadersFilter";
        private const string ETHERNET_FILTER_CLASS = "AMT_Hdr8021Filter";
        /// <summary>
        /// Only GetStatistics uses it, to tell a system filter reference in the active policy's
        /// Filters from a user filter reference.
        /// </summary>
        private const string SYSTEM_FILTER_CLASS = "AMT_NetworkFilter";
        /// <summary>
        /// Only GetEnabledNetworkInterfaces enumerates it; single ports are reached through
        /// PORT_SQL instead.
        /// </summary>
        private const string PORT_CLASS = "CIM_EthernetPort";

        /// <summary>
        /// {0} is the port number: 0 is the wired port and 1 the wireless one.
        /// </summary>
        private const string PORT_SQL = "SELECT * FROM CIM_EthernetPort WHERE DeviceID='Intel(r) AMT Ethernet Port {0}'";
        /// <summary>
        /// {0} is the same port number as in PORT_SQL, taken from GetPortNumber.
        /// </summary>
        private const string PORT_CAPABILITIES_SQL = "SELECT * FROM AMT_NetworkPortSystemDefenseCapabilities WHERE InstanceID='Intel(r) AMT Network Port System Defense Capabilities {0}'";
        /// <summary>
        /// Fixed to port 0. IsLanLess only tests whether this instance can be read.
        /// </summary>
        private const string WIRED_PORT_SETTINGS_SQL = "SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'";
        /// <summary>
        /// The single service instance that gives the general capabilities and owns the
        /// GetActiveStatistics method.
        /// </summary>
        private const string SERVICE_SQL = "SELECT * FROM AMT_SystemDefenseService WHERE Name='Intel(r) AMT System Defense Service'";

        /// <summary>
        /// Associations from a port (Antecedent) to the policy (Dependent) that a source enabled
        /// on it; a port has at most one of each.
        /// </summary>
        private const string USER_BINDING_CLASS = "AMT_NetworkPortSystemDefensePolicy";
        /// <summary>
        /// For EnablingSource.SystemDefense, GetBindingClasses lists this class after
        /// USER_BINDING_CLASS, so a user policy is found before a default one.
        /// </summary>
        private const string DEFAULT_BINDING_CLASS = "AMT_NetworkPortDefaultSystemDefensePolicy";
        /// <summary>
        /// These three binding classes are only read, in GetEnabledPolicy and GetActivePolicy;
        /// EnableUserPolicy and DisableUserPolicy only touch the user and default classes.
        /// </summary>
        private const string AGENT_PRESENCE_BINDING_CLASS = "AMT_AgentPresenceInterfacePolicy";
        private const string ENVIRONMENT_DETECTION_BINDING_CLASS = "AMT_EnvironmentDetectionInterfacePolicy";
        private const string HEURISTIC_BINDING_CLASS = "AMT_HeuristicInterfacePolicy";

        /// <summary>
        /// Passed to Enumerate in GetBindings so that the Antecedent selector added there limits
        /// the results to one port.
        /// </summary>
        private const string SELECTOR_FILTER_DIALECT = "http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter";

        /// <summary>
        /// The managers match this text to tell a machine without a wired interface.
        /// </summary>
        private const string LAN_LESS_MESSAGE = "The wired interface doesn't exist in a lan-less machine.";
        /// <summary>
        /// Filler text that CreateFilter writes into the properties the device assigns itself.
        /// </summary>
        private const string NOT_APPLICABLE = "n/a";
        /// <summary>
        /// IP protocol numbers 6 (TCP) and 17 (UDP). CreateFilter sends them as HdrProtocolID for
        /// transport layer filters.
        /// </summary>
        private const byte PROTOCOL_ID_TCP = 6;
        private const byte PROTOCOL_ID_UDP = 17;

        /// <summary>
        /// From this major version on, a policy has a timeout.
        /// </summary>
        private const int AMT_VERSION_TIMEOUT = 5;

        /// <summary>
        /// Gives the WS-Man client and connection, the firmware major version, and, at call time,
        /// the SystemDefenseManager.
        /// </summary>
        private AMTInstanceManager amt;
        /// <summary>
        /// Copied once from the connection info. It goes into every exception message and into each
        /// exception's machine argument.
        /// </summary>
        private string machineAddress;
        /// <summary>
        /// Set only in the constructor. It decides whether CreateOrUpdatePolicy calls SetTimeout,
        /// and it is passed to the converter in ToPolicy so timeouts are read only where they
        /// exist.
        /// </summary>
        private bool supportTimeout;

        /// <summary>
        /// The SystemDefenseManager is reached through amt.SystemDefense only in the methods: it
        /// is still being built when this constructor runs.
        /// </summary>
        public SystemDefenseWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.amt = amtInstanceManager;
            // Client and Connection are set on the base class. Every device call in this class
            // goes through Connection.
            this.Client = amt.WsManClient;
            this.Connection = amt.WsManConnection;
            this.machineAddress = amtInstanceManager.ConnectionInfoEX.Host;
            // MajorVersion 4 gives false and 5 or higher gives true. The answer is fixed for the
            // life of this object.
            this.supportTimeout = amt.MajorVersion >= AMT_VERSION_TIMEOUT;
        }

        /// <summary>
        /// Nothing is cached, so there is nothing to drop.
        /// </summary>
        public void ResetPolicies()
        {
        }

        /// <summary>
        /// Reads the filters once and shares the dictionary across all policies, so a call costs
        /// one filter enumeration rather than one per policy. A device with no policies gives an
        /// empty collection.
        /// </summary>
        public Collection<Policy> GetAllPolicies()
        {
            try
            {
                Dictionary<uint, IManagedInstance> amtFilters = GetAMTFilters();
                Collection<Policy> policies = new Collection<Policy>();
                // Each policy keeps its device order; ToPolicy drops handles whose filter is
                // missing from the dictionary.
                foreach (IManagedInstance amtPolicy in Enumerate(POLICY_CLASS))
                {
                    policies.Add(ToPolicy(amtPolicy, amtFilters));
                }
                return policies;
            }
            catch (ManageabilitySystemDefenseException)
            {
                // Rethrowing with a bare throw keeps the original exception and its stack trace.
                // Without this clause the general catch below would wrap PolicyNotFound, converter
                // errors and similar failures as AMTFailure.
                throw;
            }
            catch (Exception e)
            {
                // AMTFailure adds the host and the inner message to the text and keeps the caught
                // exception as the inner one.
                throw AMTFailure("Failed to get the policies", "GetAllPolicies", e, string.Empty);
            }
        }

        public Policy GetPolicy(string policyName)
        {
            try
            {
                // GetAMTPolicyByName throws PolicyNotFound for zero matches and
                // PolicyAppearesMoreThanOnce for several. The "GetPolicy" argument becomes the
                // source of that exception.
                return ToPolicy(GetAMTPolicyByName(policyName, "GetPolicy"), GetAMTFilters());
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to get the policy " + policyName, "GetPolicy", e, policyName);
            }
        }

        /// <summary>
        /// A policy with the same name is deleted first, so the new one gets a new InstanceID. User
        /// filters equal to one on the device are reused by handle; the others are created.
        /// </summary>
        public uint CreateOrUpdatePolicy(Policy policy)
        {
            try
            {
                List<IManagedInstance> sameName = GetAMTPoliciesByName(policy.Name);
                // Duplicates are rejected before anything is deleted, so the device is left as it
                // was.
                if (sameName.Count > 1)
                {
                    throw new ManageabilitySystemDefenseException("There are more than one policy with the name " + policy.Name, "CreateOrUpdatePolicy", machineAddress, SDFailures.PolicyAppearesMoreThanOnce, string.Empty, policy.Name);
                }
                if (sameName.Count == 1)
                {
                    // Deleting the old policy also deletes the filters that only it used. Because
                    // that happens before the filters are read below, a freed handle is never
                    // reused; an equal filter is simply created again with a new handle.
                    DeleteAMTPolicy(sameName[0]);
                }

                List<UserFilter> knownFilters = new List<UserFilter>();
                // The device's filters become UserFilter objects so that Equals can compare them
                // with the requested ones.
                foreach (IManagedInstance amtFilter in GetAMTFilters().Values)
                {
                    knownFilters.Add(SDConvertor.FromAMTUserFilterToFilter(amtFilter));
                }

                // A local instance only: nothing reaches the device until Create below, so the
                // filters are created first and their handles are known before the policy exists.
                IManagedInstance amtPolicy = Connection.NewInstance(POLICY_CLASS);
                amtPolicy.SetProperty("PolicyName", policy.Name);
                amtPolicy.SetProperty("PolicyPrecedence", policy.Precedence.ToString());
                // The enum's integer value is what the device stores, for example 0 for the first
                // member.
                amtPolicy.SetProperty("AntiSpoofingSupport", ((int)policy.antiSpoofingSupport).ToString());
                // The device expects lowercase xsd boolean text, which ToWsmanBoolean supplies.
                amtPolicy.SetProperty("TxDefaultCount", ToWsmanBoolean(policy.TxFilter.DefaultCount));
                amtPolicy.SetProperty("TxDefaultDrop", ToWsmanBoolean(policy.TxFilter.DefaultDrop));
                amtPolicy.SetProperty("TxDefaultMatchEvent", ToWsmanBoolean(policy.TxFilter.DefaultMatchEvent));
                amtPolicy.SetProperty("RxDefaultCount", ToWsmanBoolean(policy.RxFilter.DefaultCount));
                amtPolicy.SetProperty("RxDefaultDrop", ToWsmanBoolean(policy.RxFilter.DefaultDrop));
                amtPolicy.SetProperty("RxDefaultMatchEvent", ToWsmanBoolean(policy.RxFilter.DefaultMatchEvent));
                // The filter handles in the order of policy.Filters.
                foreach (UserFilter filter in policy.Filters)
                {
                    // Find returns the first filter that is Equal. Filters that match the device,
                    // or an earlier filter of this same policy, add no new device instance.
                    UserFilter known = knownFilters.Find(f => f.Equals(filter));
                    if (known == null)
                    {
                        // The copy with the new InstanceID goes into knownFilters, so a later
                        // equal filter reuses it. Example: Filters [A, A2] with A2.Equals(A) and
                        // neither on the device leads to one CreateFilter call and two entries of
                        // the same handle.
                        known = filter.Clone();
                        known.InstanceID = CreateFilter(filter);
                        knownFilters.Add(known);
                    }
                    // AddProperty appends, so the handle array follows policy.Filters in order and
                    // may repeat a handle.
                    amtPolicy.AddProperty("FilterCreationHandles", known.InstanceID.ToString());
                }

                // Create returns a reference to the new policy, and Get reads it back to learn the
                // InstanceID the device assigned.
                string instanceID = amtPolicy.Create().Get().GetProperty("InstanceID").ToString();
                if (supportTimeout)
                {
                    // SetTimeout is a method of the policy instance, so it can only run once the
                    // policy exists; a nonzero return becomes an AMTFailure exception that passes
                    // through the first catch.
                    SetTimeout(Connection.NewReference(String.Format(POLICY_SQL, instanceID)), policy.Timeout);
                }
                // Gives the numeric handle that DeletePolicy(uint) turns back into the InstanceID
                // text.
                return SDConvertor.FromPolicyInstanceIDStringToUint(instanceID);
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to create or update the policy " + policy.Name, "CreateOrUpdatePolicy", e, policy.Name);
            }
        }

        public void DeletePolicy(string policyName, bool forceDeleteAll)
        {
            try
            {
                // Names are compared exactly, and case matters.
                List<IManagedInstance> sameName = GetAMTPoliciesByName(policyName);
                if (sameName.Count == 0)
                {
                    throw new ManageabilitySystemDefenseException("Policy: " + policyName + " does not exist in " + machineAddress, "DeletePolicy", machineAddress, SDFailures.PolicyNotFound, string.Empty, policyName);
                }
                // With forceDeleteAll, every policy of that name is deleted; without it, several
                // matches are an error and nothing is deleted.
                if (sameName.Count > 1 && !forceDeleteAll)
                {
                    throw new ManageabilitySystemDefenseException("There are more than one policy with the name " + policyName, "DeletePolicy", machineAddress, SDFailures.PolicyAppearesMoreThanOnce, string.Empty, policyName);
                }
                foreach (IManagedInstance amtPolicy in sameName)
                {
                    // Each call enumerates the policies still left. A filter shared by two
                    // same-named policies therefore survives the first deletion and goes with the
                    // second.
                    DeleteAMTPolicy(amtPolicy);
                }
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to delete the policy " + policyName, "DeletePolicy", e, policyName);
            }
        }

        public void DeletePolicy(uint policyHandle)
        {
            try
            {
                IManagedInstance amtPolicy;
                try
                {
                    // The uint handle is turned back into the InstanceID text that POLICY_SQL
                    // needs, and Get reads the instance.
                    amtPolicy = Connection.NewReference(String.Format(POLICY_SQL, SDConvertor.FromPolicyInstanceIDUintToString(policyHandle))).Get();
                }
                catch (WsmanUnreachableException)
                {
                    // Only an unreachable instance counts as a missing policy; any other exception
                    // from Get falls through to AMTFailure.
                    throw new ManageabilitySystemDefenseException("Policy " + policyHandle.ToString() + " does not exist in " + machineAddress, "DeletePolicy", machineAddress, SDFailures.PolicyNotFound, string.Empty, string.Empty);
                }
                // Deleting by handle also removes the filters that no remaining policy uses.
                DeleteAMTPolicy(amtPolicy);
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to delete the policy " + policyHandle.ToString(), "DeletePolicy", e, string.Empty);
            }
        }

        public void DeleteAllPolicies()
        {
            try
            {
                // Every policy is deleted here directly rather than through DeleteAMTPolicy,
                // because all filters are removed in the next loop anyway.
                foreach (IManagedInstance amtPolicy in Enumerate(POLICY_CLASS))
                {
                    // Builds a reference keyed by the instance's InstanceID and deletes that
                    // instance.
                    amtPolicy.ToReference("InstanceID").Delete();
                }
                // The filters are read after the policies are gone, so filters that no policy
                // referenced are deleted too.
                foreach (IManagedInstance amtFilter in GetAMTFilters().Values)
                {
                    amtFilter.ToReference("InstanceID").Delete();
                }
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to delete all policies", "DeleteAllPolicies", e, string.Empty);
            }
        }

        /// <summary>
        /// The interfaces of the CIM_EthernetPort instances, by their LinkTechnology.
        /// </summary>
        public NetworkInterface GetEnabledNetworkInterfaces()
        {
            try
            {
                // Starts with no flags, and each port with a LinkTechnology adds its interface.
                // Example: a wired port and a wireless port give Wired | Wireless.
                NetworkInterface interfaces = 0;
                foreach (IManagedInstance port in Enumerate(PORT_CLASS))
                {
                    // A port whose LinkTechnology is null adds nothing.
                    if (!port.GetProperty("LinkTechnology").IsNull)
                    {
                        interfaces |= SDConvertor.FromEthernetLinkTechnologyToNetworkInterface(int.Parse(port.GetProperty("LinkTechnology").ToString()));
                    }
                }
                return interfaces;
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to get the network interfaces", "GetEnabledNetworkInterfaces", e, string.Empty);
            }
        }

        /// <summary>
        /// Every interface in networkInterface must exist on the machine. A missing wired interface
        /// on a machine without wired port settings gets the lan-less message.
        /// </summary>
        public void CheckNetworkInterface(NetworkInterface networkInterface)
        {
            try
            {
                // Read once, then reused for every single interface below.
                NetworkInterface enabled = GetEnabledNetworkInterfaces();
                // The combined flags are checked one flag at a time, so an error names the first
                // missing interface.
                foreach (NetworkInterface single in SDConvertor.SplitNetworkInterface(networkInterface))
                {
                    if (single == NetworkInterface.Reserved)
                    {
                        throw new ManageabilitySystemDefenseException("NetworkInterface.Reserved is not supported", "CheckNetworkInterface", machineAddress, SDFailures.NotSupported, string.Empty, string.Empty);
                    }
                    if ((enabled & single) == 0)
                    {
                        // IsLanLess costs one more device call, so it runs only for a wired
                        // interface that is already missing.
                        if (single == NetworkInterface.Wired && IsLanLess())
                        {
                            throw new ManageabilitySystemDefenseException(LAN_LESS_MESSAGE, "CheckNetworkInterface", machineAddress, SDFailures.NotSupported, string.Empty, string.Empty);
                        }
                        throw new ManageabilitySystemDefenseException("Network interface: " + single.ToString() + " does not enable on " + machineAddress, "CheckNetworkInterface", machineAddress, SDFailures.NotEnabledNetworkInterface, string.Empty, string.Empty);
                    }
                }
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to check the network interface " + networkInterface.ToString(), "CheckNetworkInterface", e, string.Empty);
            }
        }

        /// <summary>
        /// Binds the policy to each interface, as the user policy or, with toDefault, as the default
        /// policy. A policy of the same kind bound before is replaced.
        /// </summary>
        public void EnableUserPolicy(string policyName, NetworkInterface interfaceToEnable, bool toDefault)
        {
            try
            {
                // The name must match exactly one policy, or the call fails before any binding is
                // touched.
                IManagedInstance amtPolicy = GetAMTPolicyByName(policyName, "EnableUserPolicy");
                // The reference is built from the InstanceID read just now and becomes the
                // Dependent of every binding created below.
                IManagedReference policyRef = Connection.NewReference(String.Format(POLICY_SQL, amtPolicy.GetProperty("InstanceID").ToString()));
                string bindingClass = toDefault ? DEFAULT_BINDING_CLASS : USER_BINDING_CLASS;
                foreach (NetworkInterface single in SDConvertor.SplitNetworkInterface(interfaceToEnable))
                {
                    // Old bindings of this kind on this port are deleted first, which keeps at
                    // most one per port.
                    foreach (IManagedInstance oldBinding in GetBindings(bindingClass, single))
                    {
                        // The association reference is keyed by both ends, Antecedent and
                        // Dependent.
                        oldBinding.ToReference("Antecedent Dependent").Delete();
                    }
                    IManagedInstance binding = Connection.NewInstance(bindingClass);
                    // GetPortReference accepts only Wired and Wireless. Since
                    // SplitNetworkInterface gives single flags, any other flag throws
                    // NotSupported. Interfaces handled earlier in the loop keep their new binding.
                    binding.SetProperty("Antecedent", GetPortReference(single));
                    binding.SetProperty("Dependent", policyRef);
                    binding.Create();
                }
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to enable the policy " + policyName, "EnableUserPolicy", e, policyName);
            }
        }

        /// <summary>
        /// Removes the user policy or, with fromDefault, the default policy of each interface.
        /// </summary>
        public void DisableUserPolicy(NetworkInterface interfaceToDisable, bool fromDefault)
        {
            try
            {
                // Only the user or default binding is removed; bindings made by the other sources
                // stay.
                string bindingClass = fromDefault ? DEFAULT_BINDING_CLASS : USER_BINDING_CLASS;
                foreach (NetworkInterface single in SDConvertor.SplitNetworkInterface(interfaceToDisable))
                {
                    // An interface with no binding of this kind is skipped without an error.
                    foreach (IManagedInstance binding in GetBindings(bindingClass, single))
                    {
                        binding.ToReference("Antecedent Dependent").Delete();
                    }
                }
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to disable the policy on " + interfaceToDisable.ToString(), "DisableUserPolicy", e, string.Empty);
            }
        }

        /// <summary>
        /// The policy that the source enabled on the interface, or null when there is none. For
        /// SystemDefense the user policy comes first, then the default policy.
        /// </summary>
        public Policy GetEnabledPolicy(NetworkInterface networkInterface, EnablingSource source)
        {
            try
            {
                // SystemDefense gives two classes, user then default, so a port with both returns
                // its user policy.
                foreach (string bindingClass in GetBindingClasses(source))
                {
                    foreach (IManagedInstance binding in GetBindings(bindingClass, networkInterface))
                    {
                        // The first binding found is returned. Its Dependent reference is read to
                        // get the policy, and the filters are read again for each call.
                        return ToPolicy(binding.GetProperty("Dependent").Ref.Get(), GetAMTFilters());
                    }
                }
                // Reached when no binding class of the source has a binding on this port.
                return null;
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to get the enabled policy of source " + source.ToString(), "GetEnabledPolicy", e, string.Empty);
            }
        }

        /// <summary>
        /// The device reports the active policy; the source is the first binding of the interface
        /// that points to it, in the order of EnablingSource (the default policy counts as
        /// SystemDefense).
        /// </summary>
        public Policy GetActivePolicy(NetworkInterface networkInterface, out EnablingSource source)
        {
            try
            {
                // reset is false, so reading leaves the device's counters as they are.
                IManagedInstance output = GetActiveStatistics(networkInterface, false);
                // The device reports no ActivePolicy when nothing is active on the port, and that
                // is returned as NoPolicyIsActive rather than as a device failure.
                if (output.GetProperty("ActivePolicy").IsNull)
                {
                    throw NoPolicyIsActive(networkInterface, "GetActivePolicy");
                }
                IManagedInstance amtPolicy = output.GetProperty("ActivePolicy").Ref.Get();
                string activeID = amtPolicy.GetProperty("InstanceID").ToString();
                // Sources are tried in this fixed order. When several sources bind the active
                // policy to the port, the first one in this list is reported.
                foreach (EnablingSource s in new EnablingSource[] { EnablingSource.SystemDefense, EnablingSource.AgentPresence, EnablingSource.EnvironmentDetection, EnablingSource.Heuristic })
                {
                    foreach (string bindingClass in GetBindingClasses(s))
                    {
                        foreach (IManagedInstance binding in GetBindings(bindingClass, networkInterface))
                        {
                            // Each binding's Dependent policy is read and compared by InstanceID
                            // text with the active policy.
                            if (binding.GetProperty("Dependent").Ref.Get().GetProperty("InstanceID").ToString() == activeID)
                            {
                                source = s;
                                return ToPolicy(amtPolicy, GetAMTFilters());
                            }
                        }
                    }
                }
                // The device reports a policy, but no binding on this port points to it. That case
                // is also reported as no active policy.
                throw NoPolicyIsActive(networkInterface, "GetActivePolicy");
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to get the active policy", "GetActivePolicy", e, string.Empty);
            }
        }

        /// <summary>
        /// One entry per filter of the active policy: its user filter, or its system filter
        /// (anti-spoofing, TX else, RX else).
        /// </summary>
        public Dictionary<Filter, PolicyStatistics> GetStatistics(NetworkInterface networkInterface)
        {
            try
            {
                IManagedInstance output = GetActiveStatistics(networkInterface, false);
                if (output.GetProperty("ActivePolicy").IsNull)
                {
                    throw NoPolicyIsActive(networkInterface, "GetStatistics");
                }
                IManagedInstance amtPolicy = output.GetProperty("ActivePolicy").Ref.Get();
                // Both times are shared by every entry; an absent time becomes default(DateTime).
                DateTime activationTime = ParseDatetime(output.GetProperty("ActivationTime"));
                DateTime lastResetTime = ParseDatetime(output.GetProperty("LastResetTime"));
                // Filters, ReadCount and FilterMatched are parallel arrays: entry i of each
                // describes the same filter.
                List<IWsmanItem> filters = GetItems(output.GetProperty("Filters"));
                List<IWsmanItem> readCounts = GetItems(output.GetProperty("ReadCount"));
                List<IWsmanItem> filtersMatched = GetItems(output.GetProperty("FilterMatched"));

                Dictionary<Filter, PolicyStatistics> statistics = new Dictionary<Filter, PolicyStatistics>();
                // Indexing assumes the other two arrays are at least as long as Filters. If one
                // were shorter, the out-of-range exception would be reported as AMTFailure.
                for (int i = 0; i < filters.Count; i++)
                {
                    IManagedInstance amtFilter = filters[i].Ref.Get();
                    Filter filter;
                    // The reference's class name tells a system filter from a user filter.
                    if (filters[i].IsA(SYSTEM_FILTER_CLASS))
                    {
                        // A system filter is described from the policy as well, because its
                        // settings live on the policy (anti-spoofing and the TX and RX defaults).
                        filter = SDConvertor.FromAMTSystemFilterToFilter(amtFilter, amtPolicy);
                    }
                    else
                    {
                        filter = SDConvertor.FromAMTUserFilterToFilter(amtFilter);
                    }
                    PolicyStatistics filterStatistics = new PolicyStatistics();
                    filterStatistics.ReadCount = uint.Parse(readCounts[i].ToString());
                    filterStatistics.FilterMatched = bool.Parse(filtersMatched[i].ToString());
                    filterStatistics.ActivationTime = activationTime;
                    filterStatistics.LastResetTime = lastResetTime;
                    // The indexer overwrites, so two filters that compare equal leave only the
                    // entry for the later one.
                    statistics[filter] = filterStatistics;
                }
                return statistics;
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to get the statistics of network interface " + networkInterface.ToString(), "GetStatistics", e, string.Empty);
            }
        }

        public void ResetStatistics(NetworkInterface networkInterface)
        {
            try
            {
                // The returned statistics are dropped. Only the ResetOnRead side effect matters,
                // and a nonzero ReturnValue still throws.
                GetActiveStatistics(networkInterface, true);
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to reset the statistics of network interface " + networkInterface.ToString(), "ResetStatistics", e, string.Empty);
            }
        }

        public NetworkInterfaceSystemDefenseCapabilities GetNetworkInterfaceCapabilities(NetworkInterface networkInterface)
        {
            try
            {
                // GetPortNumber accepts only Wired or Wireless, so a combined or other value
                // throws NotSupported before any device call.
                IManagedInstance capabilities = Connection.NewReference(String.Format(PORT_CAPABILITIES_SQL, GetPortNumber(networkInterface))).Get();
                NetworkInterfaceSystemDefenseCapabilities result = new NetworkInterfaceSystemDefenseCapabilities();
                // Every capability is parsed from its text; a value that cannot be parsed is
                // reported as AMTFailure.
                result.IPv4MaxTxFilters = ushort.Parse(capabilities.GetProperty("IPv4MaxTxFilters").ToString());
                result.IPv4MaxTxCounters = ushort.Parse(capabilities.GetProperty("IPv4MaxTxCounters").ToString());
                result.IPv4MaxRxFilters = ushort.Parse(capabilities.GetProperty("IPv4MaxRxFilters").ToString());
                result.IPv4MaxRxCounters = ushort.Parse(capabilities.GetProperty("IPv4MaxRxCounters").ToString());
                result.IPv4AntiSpoofingCapable = bool.Parse(capabilities.GetProperty("IPv4AntiSpoofingCapable").ToString());
                result.IPv6MaxTxFilters = ushort.Parse(capabilities.GetProperty("IPv6MaxTxFilters").ToString());
                result.IPv6MaxTxCounters = ushort.Parse(capabilities.GetProperty("IPv6MaxTxCounters").ToString());
                result.IPv6MaxRxFilters = ushort.Parse(capabilities.GetProperty("IPv6MaxRxFilters").ToString());
                result.IPv6MaxRxCounters = ushort.Parse(capabilities.GetProperty("IPv6MaxRxCounters").ToString());
                result.IPv6AntiSpoofingCapable = bool.Parse(capabilities.GetProperty("IPv6AntiSpoofingCapable").ToString());
                result.IPv6ToIPv4Ratio = ushort.Parse(capabilities.GetProperty("IPv6ToIPv4Ratio").ToString());
                return result;
            }
            catch (ManageabilitySystemDefenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to get the capabilities of network interface " + networkInterface.ToString(), "GetNetworkInterfaceCapabilities", e, string.Empty);
            }
        }

        public GeneralSystemDefenseCapabilities GetGeneralCapabilities()
        {
            try
            {
                // The service is found by its fixed Name and read in one call.
                IManagedInstance service = Connection.NewReference(SERVICE_SQL).Get();
                GeneralSystemDefenseCapabilities result = new GeneralSystemDefenseCapabilities();
                // Both limits are parsed from text; a value that cannot be parsed is reported as
                // AMTFailure.
                result.MaxSupportedPolicies = uint.Parse(service.GetProperty("MaxSupportedPolicies").ToString());
                result.MaxSupportedFilters = uint.Parse(service.GetProperty("MaxSupportedFilters").ToString());
                return result;
            }
            catch (Exception e)
            {
                throw AMTFailure("Failed to get the capabilities", "GetGeneralCapabilities", e, string.Empty);
            }
        }

        public bool CanBeEnabledPolicy(Policy policy, NetworkInterface networkInterface, bool oneInterface)
        {
            // These checks live in SystemDefenseManager, found through amt when called. The
            // firmware major version is passed to the checks that depend on it.
            return ((SystemDefenseManager)amt.SystemDefense).CanBeEnabledPolicy(policy, networkInterface, oneInterface);
        }

        public bool SupportsNSFlag()
        {
            return ((SystemDefenseManager)amt.SystemDefense).SupportsNSFlag();
        }

        public bool SupportsCWRandECNEFlag()
        {
            return ((SystemDefenseManager)amt.SystemDefense).SupportsCWRandECNEFlag(amt.MajorVersion);
        }

        public bool SupportsAntiSpoffing4()
        {
            return ((SystemDefenseManager)amt.SystemDefense).SupportsAntiSpoffing4(amt.MajorVersion);
        }

        #region Private Functions

        private List<IManagedInstance> Enumerate(string className)
        {
            List<IManagedInstance> instances = new List<IManagedInstance>();
            // With no filter dialect, every instance of the class is returned, and item.Object
            // gives each instance's properties.
            foreach (IWsmanItem item in Connection.NewReference(className).Enumerate(null, null))
            {
                instances.Add(item.Object);
            }
            return instances;
        }

        /// <summary>
        /// The user filters of the device by InstanceID.
        /// </summary>
        private Dictionary<uint, IManagedInstance> GetAMTFilters()
        {
            // Keyed by the numeric InstanceID, which is the same number that policies store in
            // FilterCreationHandles.
            Dictionary<uint, IManagedInstance> amtFilters = new Dictionary<uint, IManagedInstance>();
            foreach (string filterClass in new string[] { IP_FILTER_CLASS, ETHERNET_FILTER_CLASS })
            {
                foreach (IManagedInstance amtFilter in Enumerate(filterClass))
                {
                    // An InstanceID that is not a uint throws FormatException, which public
                    // callers report as AMTFailure.
                    amtFilters[uint.Parse(amtFilter.GetProperty("InstanceID").ToString())] = amtFilter;
                }
            }
            return amtFilters;
        }

        private static List<uint> GetFilterHandles(IManagedInstance amtPolicy)
        {
            List<uint> handles = new List<uint>();
            // GetItems gives an empty list for a null property, so a policy without filters gives
            // no handles.
            foreach (IWsmanItem handle in GetItems(amtPolicy.GetProperty("FilterCreationHandles")))
            {
                handles.Add(uint.Parse(handle.ToString()));
            }
            return handles;
        }

        private static List<IWsmanItem> GetItems(IWsmanItem property)
        {
            List<IWsmanItem> items = new List<IWsmanItem>();
            // A null property, such as an absent array, gives an empty list, so callers can loop
            // without a null check.
            if (!property.IsNull)
            {
                foreach (IWsmanItem item in property)
                {
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>
        /// Handles of filters missing on the device are skipped.
        /// </summary>
        private Policy ToPolicy(IManagedInstance amtPolicy, Dictionary<uint, IManagedInstance> amtFilters)
        {
            Collection<IManagedInstance> filters = new Collection<IManagedInstance>();
            // Handles are taken in the policy's order, which keeps the filter order of the Policy
            // that is returned.
            foreach (uint handle in GetFilterHandles(amtPolicy))
            {
                IManagedInstance amtFilter;
                if (amtFilters.TryGetValue(handle, out amtFilter))
                {
                    filters.Add(amtFilter);
                }
            }
            // supportTimeout tells the converter whether the policy can have a timeout.
            return SDConvertor.FromAMTPolicyToPolicy(amtPolicy, filters, supportTimeout);
        }

        private List<IManagedInstance> GetAMTPoliciesByName(string policyName)
        {
            // A policy with no PolicyName compares as null, so only a null policyName matches it.
            // Otherwise == is an exact, case-sensitive comparison.
            return Enumerate(POLICY_CLASS).FindAll(p => (p.GetProperty("PolicyName").IsNull ? null : p.GetProperty("PolicyName").ToString()) == policyName);
        }

        private IManagedInstance GetAMTPolicyByName(string policyName, string source)
        {
            List<IManagedInstance> sameName = GetAMTPoliciesByName(policyName);
            if (sameName.Count == 0)
            {
                // source names the calling public method in the exception, for example
                // "EnableUserPolicy".
                throw new ManageabilitySystemDefenseException("Policy named " + policyName + " does not exist in " + machineAddress, source, machineAddress, SDFailures.PolicyNotFound, string.Empty, policyName);
            }
            if (sameName.Count > 1)
            {
                throw new ManageabilitySystemDefenseException("There are more than one policy with the name " + policyName, source, machineAddress, SDFailures.PolicyAppearesMoreThanOnce, string.Empty, policyName);
            }
            return sameName[0];
        }

        /// <summary>
        /// Deletes the policy, then its filters that no other policy uses.
        /// </summary>
        private void DeleteAMTPolicy(IManagedInstance amtPolicy)
        {
            // The handles are read before the delete, because the instance is gone afterwards.
            List<uint> handles = GetFilterHandles(amtPolicy);
            amtPolicy.ToReference("InstanceID").Delete();

            List<uint> usedHandles = new List<uint>();
            // Enumerated after the delete, so the deleted policy's own handles do not count as in
            // use.
            foreach (IManagedInstance otherPolicy in Enumerate(POLICY_CLASS))
            {
                usedHandles.AddRange(GetFilterHandles(otherPolicy));
            }
            Dictionary<uint, IManagedInstance> amtFilters = GetAMTFilters();
            foreach (uint handle in handles)
            {
                // ContainsKey skips handles whose filter is already gone. Remove keeps a handle
                // that repeats from being deleted twice. Example: handles [7, 7] with no other
                // user delete filter 7 once.
                if (!usedHandles.Contains(handle) && amtFilters.ContainsKey(handle))
                {
                    amtFilters[handle].ToReference("InstanceID").Delete();
                    amtFilters.Remove(handle);
                }
            }
        }

        /// <summary>
        /// Creates the device filter of a user filter and returns its InstanceID.
        /// </summary>
        private uint CreateFilter(UserFilter filter)
        {
            // A filter for both directions cannot be created as one device filter;
            // CreateOrUpdatePolicy passes policy.Filters as they are, so this case throws
            // InternalError.
            if (filter.Direction == FilterDirection.Both)
            {
                throw new ManageabilitySystemDefenseException("Internal error - FilterDirection.Both must be split before a filter is created", "CreateFilter", machineAddress, SDFailures.InternalError);
            }

            IManagedInstance amtFilter;
            // The type is tested with as-casts, IP filters first. Any other UserFilter type
            // reaches the NotSupported branch.
            IPFilter ipFilter = filter as IPFilter;
            EthernetFilter ethernetFilter = filter as EthernetFilter;
            if (ipFilter != null)
            {
                amtFilter = NewAMTFilter(IP_FILTER_CLASS, filter);
                amtFilter.SetProperty("HdrIPVersion", ((int)ipFilter.IpVersion).ToString());
                if (ipFilter.IPAddress != null)
                {
                    string side = ipFilter.IPHeaderAddress == HeaderIPAddress.Source ? "Src" : "Dest";
                    amtFilter.SetProperty("Hdr" + side + "Address", SDConvertor.FromIPAddressToIPString(ipFilter.IPAddress));
                    // A mask is written only together with an address.
                    if (ipFilter.IPMask != null)
                    {
                        amtFilter.SetProperty("Hdr" + side + "Mask", SDConvertor.FromIPAddressToIPString(ipFilter.IPMask));
                    }
                }

                ProtocolFilter protocolFilter = ipFilter as ProtocolFilter;
                TransportLayerFilter transportLayerFilter = ipFilter as TransportLayerFilter;
                // A protocol filter writes its own protocol number; a transport layer filter
                // writes a fixed TCP or UDP number below.
                if (protocolFilter != null)
                {
                    amtFilter.SetProperty("HdrProtocolID", protocolFilter.ProtocolID.ToString());
                }
                else if (transportLayerFilter != null)
                {
                    TCPFilter tcpFilter = transportLayerFilter as TCPFilter;
                    // A transport layer filter that is not TCP is treated as UDP and gets 17.
                    amtFilter.SetProperty("HdrProtocolID", (tcpFilter != null ? PROTOCOL_ID_TCP : PROTOCOL_ID_UDP).ToString());
                    if (transportLayerFilter.PortFilterExists)
                    {
                        // Both is one source port (Port1) and one destination port (Port2).
                        if (transportLayerFilter.HeaderPortAddress == HeaderPortAddresses.Source)
                        {
                            // For one side, Port1 and Port2 are the start and end of a range.
                            // Example: Source with Port1 1000 and Port2 2000 matches source ports
                            // 1000 to 2000.
                            amtFilter.SetProperty("HdrSrcPortStart", transportLayerFilter.Port1.ToString());
                            amtFilter.SetProperty("HdrSrcPortEnd", transportLayerFilter.Port2.ToString());
                        }
                        else if (transportLayerFilter.HeaderPortAddress == HeaderPortAddresses.Destination)
                        {
                            amtFilter.SetProperty("HdrDestPortStart", transportLayerFilter.Port1.ToString());
                            amtFilter.SetProperty("HdrDestPortEnd", transportLayerFilter.Port2.ToString());
                        }
                        else
                        {
                            // Each side gets a single-port range. Example: Port1 80 and Port2 443
                            // give source 80 to 80 and destination 443 to 443.
                            amtFilter.SetProperty("HdrSrcPortStart", transportLayerFilter.Port1.ToString());
                            amtFilter.SetProperty("HdrSrcPortEnd", transportLayerFilter.Port1.ToString());
                            amtFilter.SetProperty("HdrDestPortStart", transportLayerFilter.Port2.ToString());
                            amtFilter.SetProperty("HdrDestPortEnd", transportLayerFilter.Port2.ToString());
                        }
                    }
                    if (tcpFilter != null)
                    {
                        // Each flag becomes its own array entry through AddProperty.
                        foreach (ushort flag in SDConvertor.FromTCPFlagToUshortArrray(tcpFilter.FlagsOn))
                        {
                            amtFilter.AddProperty("TCPFlagsOn", flag.ToString());
                        }
                        foreach (ushort flag in SDConvertor.FromTCPFlagToUshortArrray(tcpFilter.FlagsOff))
                        {
                            amtFilter.AddProperty("TCPFlagsOff", flag.ToString());
                        }
                    }
                }
            }
            else if (ethernetFilter != null)
            {
                amtFilter = NewAMTFilter(ETHERNET_FILTER_CLASS, filter);
                // The 802.1 protocol number is written as decimal text.
                amtFilter.SetProperty("HdrProtocolID8021", ethernetFilter.ProtocolID.ToString());
            }
            else
            {
                throw new ManageabilitySystemDefenseException(filter.GetType().Name + " is not supported", "CreateFilter", machineAddress, SDFailures.NotSupported);
            }

            // The device assigns these; the values sent only fill the required properties.
            amtFilter.SetProperty("ElementName", NOT_APPLICABLE);
            amtFilter.SetProperty("CreationClassName", NOT_APPLICABLE);
            amtFilter.SetProperty("SystemCreationClassName", NOT_APPLICABLE);
            amtFilter.SetProperty("SystemName", NOT_APPLICABLE);
            // A placeholder; the real InstanceID is read back after Create.
            amtFilter.SetProperty("InstanceID", "0");
            // Create then Get reads the created filter, so the handle returned is the one the
            // device assigned.
            return uint.Parse(amtFilter.Create().Get().GetProperty("InstanceID").ToString());
        }

        /// <summary>
        /// A new filter instance with the properties common to all user filters.
        /// </summary>
        private IManagedInstance NewAMTFilter(string filterClass, UserFilter filter)
        {
            IManagedInstance amtFilter = Connection.NewInstance(filterClass);
            // These are the properties that IP and Ethernet filters share; CreateFilter adds the
            // class-specific ones.
            amtFilter.SetProperty("Name", filter.Name);
            amtFilter.SetProperty("FilterProfile", ((int)filter.Profile).ToString());
            // FilterProfileData is sent only for RateLimit, carrying EventsPerSecond; other
            // profiles leave it unset.
            if (filter.Profile == FilterType.RateLimit)
            {
                amtFilter.SetProperty("FilterProfileData", filter.EventsPerSecond.ToString());
            }
            amtFilter.SetProperty("FilterDirection", ((int)filter.Direction).ToString());
            amtFilter.SetProperty("ActionEventOnMatch", ToWsmanBoolean(filter.CreateEvent));
            return amtFilter;
        }

        private void SetTimeout(IManagedReference policyRef, uint timeout)
        {
            IManagedInstance input = policyRef.CreateMethodInput("SetTimeout");
            input.SetProperty("Timeout", timeout.ToString());
            // A ReturnValue other than "0" is a failure, and its code goes into the message.
            string returnValue = policyRef.InvokeMethod(input).GetProperty("ReturnValue").ToString();
            if (returnValue != "0")
            {
                throw new ManageabilitySystemDefenseException("SetTimeout returned " + returnValue, "SetTimeout", machineAddress, SDFailures.AMTFailure);
            }
        }

        /// <summary>
        /// 0 is the wired port, 1 the wireless one; no other single interface has a port.
        /// </summary>
        private int GetPortNumber(NetworkInterface networkInterface)
        {
            // Equality, not a flag test, so Wired | Wireless or any other combination throws
            // NotSupported.
            if (networkInterface == NetworkInterface.Wired)
            {
                return 0;
            }
            if (networkInterface == NetworkInterface.Wireless)
            {
                return 1;
            }
            throw new ManageabilitySystemDefenseException("Network interface " + networkInterface.ToString() + " is not supported", "GetPortNumber", machineAddress, SDFailures.NotSupported);
        }

        private IManagedReference GetPortReference(NetworkInterface networkInterface)
        {
            // Builds a selector reference by DeviceID; it is used both as a binding Antecedent and
            // as a method argument.
            return Connection.NewReference(String.Format(PORT_SQL, GetPortNumber(networkInterface)));
        }

        private bool IsLanLess()
        {
            try
            {
                // The instance is read only to see whether it exists; its properties are not used.
                Connection.NewReference(WIRED_PORT_SETTINGS_SQL).Get();
                return false;
            }
            catch (WsmanUnreachableException)
            {
                // Only an unreachable instance counts as lan-less; any other exception goes to the
                // caller.
                return true;
            }
        }

        private static string[] GetBindingClasses(EnablingSource source)
        {
            switch (source)
            {
                case EnablingSource.SystemDefense:
                    return new string[] { USER_BINDING_CLASS, DEFAULT_BINDING_CLASS };
                case EnablingSource.AgentPresence:
                    return new string[] { AGENT_PRESENCE_BINDING_CLASS };
                case EnablingSource.EnvironmentDetection:
                    return new string[] { ENVIRONMENT_DETECTION_BINDING_CLASS };
                // Heuristic and any other value map to the heuristic binding class.
                default:
                    return new string[] { HEURISTIC_BINDING_CLASS };
            }
        }

        /// <summary>
        /// The bindings of a kind on the port of the interface.
        /// </summary>
        private List<IManagedInstance> GetBindings(string bindingClass, NetworkInterface networkInterface)
        {
            IManagedReference bindingRef = Connection.NewReference(bindingClass);
            // The port reference is the selector, so, with the selector dialect, only this port's
            // bindings are enumerated.
            bindingRef.AddSelector("Antecedent", GetPortReference(networkInterface));
            List<IManagedInstance> bindings = new List<IManagedInstance>();
            foreach (IWsmanItem item in bindingRef.Enumerate(SELECTOR_FILTER_DIALECT, null))
            {
                // Associations whose Dependent is not a policy are skipped.
                if (item.Object.GetProperty("Dependent").IsA(POLICY_CLASS))
                {
                    bindings.Add(item.Object);
                }
            }
            return bindings;
        }

        /// <summary>
        /// Reads, and with reset also clears, the statistics of the active policy on the port of
        /// the interface. The output has ActivePolicy (absent when none), ActivationTime,
        /// LastResetTime, and one entry per filter in Filters, ReadCount and FilterMatched.
        /// </summary>
        private IManagedInstance GetActiveStatistics(NetworkInterface networkInterface, bool reset)
        {
            IManagedReference serviceRef = Connection.NewReference(SERVICE_SQL);
            IManagedInstance input = serviceRef.CreateMethodInput("GetActiveStatistics");
            // The port is passed by reference; GetPortNumber limits it to the wired or wireless
            // port.
            input.SetProperty("NetworkPort", GetPortReference(networkInterface));
            // true clears the counters as they are read; GetStatistics passes false and
            // ResetStatistics passes true.
            input.SetProperty("ResetOnRead", ToWsmanBoolean(reset));
            IManagedInstance output = serviceRef.InvokeMethod(input);
            string returnValue = output.GetProperty("ReturnValue").ToString();
            // Any nonzero code throws AMTFailure with that code in the message, before a caller
            // can read ActivePolicy.
            if (returnValue != "0")
            {
                throw new ManageabilitySystemDefenseException("GetActiveStatistics returned " + returnValue, "GetActiveStatistics", machineAddress, SDFailures.AMTFailure);
            }
            return output;
        }

        private static DateTime ParseDatetime(IWsmanItem datetime)
        {
            if (datetime.IsNull)
            {
                // An absent time gives DateTime.MinValue rather than an exception.
                return default(DateTime);
            }
            // The text is parsed with the invariant culture, and a time that carries an offset is
            // converted to UTC.
            return DateTime.Parse(datetime.Object.Text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        private static string ToWsmanBoolean(bool value)
        {
            // Lowercase text, as xsd:boolean and the device expect.
            return value ? "true" : "false";
        }

        private ManageabilitySystemDefenseException NoPolicyIsActive(NetworkInterface networkInterface, string source)
        {
            // Uses the NoPolicyIsActive failure, so callers can tell "nothing active" apart from a
            // device error.
            return new ManageabilitySystemDefenseException("There is no policy active on the " + machineAddress + " " + networkInterface.ToString() + " interface", source, machineAddress, SDFailures.NoPolicyIsActive, string.Empty, string.Empty);
        }

        private ManageabilitySystemDefenseException AMTFailure(string message, string source, Exception e, string policyName)
        {
            // Keeps e as the inner exception and adds its message to the text, so the device's own
            // reason stays visible.
            return new ManageabilitySystemDefenseException(message + " on " + machineAddress + ": " + e.Message, source, machineAddress, SDFailures.AMTFailure, string.Empty, e, policyName);
        }

        #endregion Private Functions
    }
}
