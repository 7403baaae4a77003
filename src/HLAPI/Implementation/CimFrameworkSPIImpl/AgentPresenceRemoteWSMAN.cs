/*
 * Manages agent presence watchdogs on a remote AMT device over WS-Management, and surfaces every
 * failure as an AgentPresenceManageabilityException that carries a failure kind. Creating an agent
 * makes an AMT_AgentPresenceWatchdog instance and then adds its actions one by one; if an action
 * fails, the watchdog is deleted again. Reading an agent follows CIM_ConcreteDependency links from
 * the watchdog to its AMT_StateTransitionCondition instances, and from each of those to its
 * AMT_AgentPresenceWatchdogAction. RemoveAndGetExistAgent deletes the current agent and returns
 * it, and that agent fits the backupAgent parameter of the two-argument CreateAgent, which
 * recreates it if the new agent fails. Capabilities and ethernet port instances are cached in
 * fields, each under its own lock. The "No route" WS-Management fault text is the marker these
 * methods use to recognise an instance that does not exist.
 */
using Intel.Management.Wsman;
using Intel.Manageability;
using Intel.Manageability.AgentPresence;
using Intel.Manageability.SystemDefense;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Utils;
using System;
using System.Collections.Generic;
using Intel.Manageability.Impl;
using ErrorCodes = Intel.Manageability.ErrorCodes;

namespace HLAPI.Implementation.CimFrameworkSPIImpl
{
    /// <summary>
    /// Client and Connection are assigned in the constructor but not declared here, so they come
    /// from SharedFunctions; EncodeName, which turns an application name into the watchdog DeviceID
    /// key, is used the same way.
    /// </summary>
    internal class AgentPresenceRemoteWSMAN : SharedFunctions, HLAPI.AgentPresence.IAgentPresenceRemoteInternal
    {
        #region Private Class Members

        /// <summary>
        /// The connection address, passed as the origin argument of every exception this class
        /// throws.
        /// </summary>
        private readonly String machineOrigin;
        /// <summary>
        /// Null until GetGeneralCapabilities first reads it successfully, and never reset after
        /// that, so later capability changes on the device are not seen.
        /// </summary>
        private Intel.Manageability.AgentPresence.AgentPresenceCapabilities capabilities;
        /// <summary>
        /// The same context object passed to the constructor; only its SystemDefense policy store
        /// is used, to find policies by name.
        /// </summary>
        private IAMTInstance amt;
        /// <summary>
        /// Each cached value has its own lock, so filling one cache never blocks another.
        /// </summary>
        private object wiredPortLock = new object();
        private object wirelessPortLock = new object();
        private object capabilitiesLock = new object();
        /// <summary>
        /// Feature gates: majorVersion &gt;= 4 enables EAC properties, and "major.minor" is
        /// compared with "11.0" for expiration actions and with "18.0" for reading EAC.
        /// </summary>
        private int majorVersion;
        private int minorVersion;

        /// <summary>
        /// Cached port instances, one per interface; null means not fetched yet or the last fetch
        /// failed.
        /// </summary>
        private IManagedInstance ethernetPortWired;
        private IManagedInstance ethernetPortWireless;

        // PT status
        private const uint PT_STATUS_MAX_LIMIT_REACHED = 23;
        /// <summary>
        /// Compared with the ReturnValue of the AddAction and ApplyActionOnWatchDog methods, where
        /// zero means success.
        /// </summary>
        private const uint PT_STATUS_NOT_SUPPORTED = 1;
        private const uint PT_STATUS_FAILED = 2;

        // SQLs
        private const string AMT_AGENT_PRESENCE_SQL = "SELECT * FROM AMT_AgentPresenceWatchdog WHERE DeviceID='{0}'";
        /// <summary>
        /// {0} is filled either with the integer value of a NetworkInterface or with WIRED_KEY or
        /// WIRELESS_KEY, depending on the caller.
        /// </summary>
        private const string CIM_ETHERNET_PORT_SQL = "SELECT * FROM CIM_EthernetPort WHERE DeviceID='Intel(r) AMT Ethernet Port {0}'";
        private const string AMT_SYSTEM_DEFENSE_POLICY_SQL = "SELECT * FROM AMT_SystemDefensePolicy WHERE InstanceID='Intel(r) AMT:Handle:{0}'";
        /// <summary>
        /// Addresses a single fixed capabilities instance, so no arguments are formatted in.
        /// </summary>
        private const string AMT_AGENT_PRESENCE_CAPABILITIES_SQL = "SELECT * FROM AMT_AgentPresenceCapabilities WHERE InstanceID='Intel(r) AMT Agent Presence Capabilities'";
        /// <summary>
        /// The single watchdog action instance, used both for the expiration action properties and
        /// as the target of the ApplyActionOnWatchDog method.
        /// </summary>
        private const string WatchDog_Action_SQL = "SELECT * FROM IPS_WatchDogAction WHERE InstanceID='Intel (r) AMT Watch Dog Action'";

        /// <summary>
        /// Keys used only by GetEthernetPortInstance when it fills the wired and wireless caches.
        /// </summary>
        private const string WIRED_KEY = "0";
        private const string WIRELESS_KEY = "1";

        /// <summary>
        /// Matched with Contains in most places to tell an absent instance from other
        /// WsmanUnreachableException faults; the first check in GetSystemDefensePolicy uses Equals,
        /// so there only an exact message matches.
        /// </summary>
        private const string NOT_EXIST_EXCEPTION = "No route can be determined to reach the destination role defined by the WSAddressing To.";

        #endregion

        #region Constructor

        /// <summary>
        /// Create an instance of the Agent Presence Manager CIMFRAMEWORKSPI implementation.
        /// </summary>
        public AgentPresenceRemoteWSMAN(AMTInstanceManager context)
        {
            // Copies the client, version and connection from the context; every later remote call
            // goes through Connection.
            this.Client = context.WsManClient;
            this.majorVersion = context.MajorVersion;
            this.minorVersion = context.MinorVersion;
            this.Connection = context.WsManConnection;
            this.amt = context;
            // Read once here, so exception origins keep this address for the life of the object.
            this.machineOrigin = context.WsManConnection.Address;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns null when no watchdog with this name can be read; otherwise it converts the
        /// watchdog, refuses an unchanged agent, deletes the current one and returns it so the
        /// caller can restore it.
        /// </summary>
        public Intel.Manageability.AgentPresence.Agent RemoveAndGetExistAgent(Intel.Manageability.AgentPresence.Agent agent)
        {
            IManagedInstance instance;
            // Get AMT_AgentPresenceWatchdog instance
            try
            {
                // GetAgentPresenceInstance encodes the name itself, so the raw application name is
                // passed in.
                instance = this.GetAgentPresenceInstance(agent.ApplicationName);
                //In case there are no existing agents with agent.ApplicationName
                if (instance == null)
                {
                    return null;
                }
            }
            catch (AgentPresenceManageabilityException)
            {
                // Any lookup failure, not only AgentDoesNotExist, is treated as "no existing
                // agent" and returns null.
                return null;
            }

            // SetHLAPIAgent returns null for a watchdog with an empty description or no actions;
            // in that case nothing is deleted and null is returned.
            try
            {
                //Getting the existing agent
                Intel.Manageability.AgentPresence.Agent existingAgent = this.SetHLAPIAgent(instance);
                //Validating the given agent is not the same as the existing
                if(existingAgent == agent)
                {
                    // Thrown before any deletion, so the existing agent stays in place; the catch
                    // below rewraps it and keeps the DuplicateAgent failure.
                    throw new AgentPresenceManageabilityException("agent " + agent.ApplicationName + " was not changed", "CreateOrUpdateAgent", this.machineOrigin, AgentPresenceFailure.DuplicateAgent, "");
                }
                //removing the existing agent
                if (existingAgent != null)
                {
                    // From here until the new agent is created, the device has no agent with this
                    // name.
                    this.DeleteAgent(existingAgent.ApplicationName);
                }
                return existingAgent;
            }
            catch (AgentPresenceManageabilityException e)
            {
                // Keeps the inner Failure, Tip and PT_STATUS, so callers can still tell
                // DuplicateAgent apart from other errors.
                throw new AgentPresenceManageabilityException("Updating Agent failed.", "CreateOrUpdateAgent", this.machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
        }

        /// <summary>
        /// Creates the watchdog and then its actions; on failure it recreates backupAgent when one
        /// is given, and every failure path ends by throwing.
        /// </summary>
        public void CreateAgent(Intel.Manageability.AgentPresence.Agent agent, Intel.Manageability.AgentPresence.Agent backupAgent)
        {
            try
            {
                // If this call fails nothing has been created; if CreateActions fails, it has
                // already deleted the watchdog, so no partial agent is left in either case.
                CreateAgent(agent);
                CreateActions(agent);
            }
            catch (AgentPresenceManageabilityException e)
            {
                //Creating a new agent failed - no backup agent
                if (backupAgent == null)
                {
                    List<IManagedInstance> agents;
                    try
                    {
                        // Enumeration runs only to tell a full device apart from other failures;
                        // if it fails, the caller gets GeneralError.
                        agents = GetAgentPresenceInstances();
                    }
                    catch (Exception)
                    {
                        throw new AgentPresenceManageabilityException("Agent creation failed: " + e.Message, "CreateOrUpdateAgent", this.machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
                    }
                    //In case the agent creation exceedes the maximum limited
                    if (agents.Count == GetGeneralCapabilities().MaxTotalAgents)
                    {
                        throw new AgentPresenceManageabilityException("Agent creation failed: " + e.Message, "CreateOrUpdateAgent", this.machineOrigin, AgentPresenceFailure.MaxLimitReached, "The Intel AMT instance has the maximum number of agents.", e);
                    }
                }
                //Update failed
                else
                {
                    try
                    {
                        // Restores the previous agent; if this succeeds the code still reaches the
                        // final throw, so the caller sees the new agent's failure with the old
                        // agent back in place.
                        CreateAgent(backupAgent);
                        CreateActions(backupAgent);
                    }
                    catch(Exception)
                    {
                        // This message tells the caller the old agent was not restored; the
                        // restore error is not attached as an inner exception.
                        throw new AgentPresenceManageabilityException("Updating Agent failed, the old agent will be removed.", "CreateOrUpdateAgent", this.machineOrigin, AgentPresenceFailure.GeneralError, String.Empty);
                    }                    
                }
                // Reached when there is no backup and the limit was not hit, or after a successful
                // restore.
                throw new AgentPresenceManageabilityException("Agent creation failed: " + e.Message, "CreateOrUpdateAgent", this.machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }
        }

        /// <summary>
        /// Delete agent by application name.
        /// </summary>
        /// <param name="applicationName"></param>
        public void DeleteAgent(string applicationName)
        {
            // Deletes directly through a reference built from the encoded name, with no read
            // first, so a missing agent shows up only as a fault.
            try
            {
                // Get Agent Watchdog
                Connection.NewReference(String.Format(AMT_AGENT_PRESENCE_SQL, EncodeName(applicationName))).Delete();
            }
            catch (WsmanUnreachableException e)
            {
                // The "No route" fault means no watchdog has that DeviceID, which is reported as
                // AgentDoesNotExist.
                if (e.Message.Contains(NOT_EXIST_EXCEPTION))
                {
                    throw new AgentPresenceManageabilityException("Delete Agent failed. Check that the application name is correct: Get AMT_AgentPresenceWatchdog instance failed.", "DeleteAgent", this.machineOrigin, AgentPresenceFailure.AgentDoesNotExist, "", e);
                }
                throw new AgentPresenceManageabilityException("Delete Agent failed: " + e.Message, "DeleteAgent", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
            catch (Exception ex)
            {
                // Any other exception type is reported as GeneralError and keeps the original
                // message.
                throw new AgentPresenceManageabilityException("Delete Agent failed. Check that the application name is correct: " + ex.Message, "DeleteAgent", this.machineOrigin, AgentPresenceFailure.GeneralError, "", ex);
            }
        }

        /// <summary>
        /// Get an agent instance.
        /// </summary>
        /// <param name="applicationName">The agent application name.</param>
        /// <returns>An Agent.</returns>
        public Intel.Manageability.AgentPresence.Agent GetAgent(string applicationName)
        {
            // Returns null, without throwing, when the watchdog exists but has an empty
            // description or no actions, because SetHLAPIAgent returns null in that case.
            try
            {
                IManagedInstance instance = GetAgentPresenceInstance(applicationName);
                return SetHLAPIAgent(instance);
            }
            catch (AgentPresenceManageabilityException e)
            {
                // Also catches errors thrown while reading actions; the Failure kind is kept, for
                // example AgentDoesNotExist from the lookup, but the message is replaced.
                throw new AgentPresenceManageabilityException("Getting this Agent failed: Get AMT_AgentPresenceWatchdog instance failed.", "GetAgent", this.machineOrigin, e.Failure, "", e);

            }
            catch (Exception ex)
            {
                throw new AgentPresenceManageabilityException("Getting this Agent failed: " + ex.Message, "GetAgent", this.machineOrigin, AgentPresenceFailure.GeneralError, "", ex);
            }
        }

        /// <summary>
        /// Get all agents.
        /// </summary>
        /// <returns>List of Agent objects.</returns>
        public List<Intel.Manageability.AgentPresence.Agent> GetAllAgents()
        {
            // Watchdogs that SetHLAPIAgent cannot turn into an agent are left out, so the list can
            // be shorter than the number of watchdogs; one failing watchdog fails the whole call.
            try
            {
                List<IManagedInstance> agentWatchdogs = GetAgentPresenceInstances();
                return SetHLAPIAgents(agentWatchdogs);
            }
            catch (Exception ex)
            {
                throw new AgentPresenceManageabilityException("Get all agents failed: " + ex.Message, "GetAllAgents", this.machineOrigin, AgentPresenceFailure.GeneralError, "", ex);
            }
        }

        /// <summary>
        /// Get the AgentPresenceCapabilities.
        /// </summary>
        /// <returns>The AgentPresenceCapabilities.</returns>
        public Intel.Manageability.AgentPresence.AgentPresenceCapabilities GetGeneralCapabilities()
        {
            // The lock makes concurrent first callers perform a single remote Get; after that the
            // cached object is returned without any remote call.
            lock (capabilitiesLock)
            {
                if (capabilities == null)
                {
                    //Getting AMT_AgentWatchdogCapabilities.
                    IManagedInstance capabilitiesInstance = null;
                    try
                    {
                        // A failed Get leaves capabilities null, so the next call tries again.
                        capabilitiesInstance = Connection.NewReference(AMT_AGENT_PRESENCE_CAPABILITIES_SQL).Get();
                    }
                    catch (Exception e)
                    {
                        throw new AgentPresenceManageabilityException("Failed to get the capabilities: " + e.Message, "GetGeneralCapabilities", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
                    }

                    // Parsing happens outside the try, so a conversion error here is not wrapped
                    // in AgentPresenceManageabilityException.
                    int maxTotalAgents = Convert.ToInt32(capabilitiesInstance.GetProperty("MaxTotalAgents").ToString());
                    int maxTotalActions = Convert.ToInt32(capabilitiesInstance.GetProperty("MaxTotalActions").ToString());
                    int minAgentActions = Convert.ToInt32(capabilitiesInstance.GetProperty("MinGuaranteedActionListSize").ToString());
                    int maxEacAgents;
                    // MaxEacAgents is read only when majorVersion is 4 or higher; below that the
                    // value is 0.
                    if (majorVersion >= 4)
                    {
                        maxEacAgents = Convert.ToInt32(capabilitiesInstance.GetProperty("MaxEacAgents").ToString());
                    }
                    else
                    {
                        maxEacAgents = 0;
                    }
                    // The arguments go in the order total agents, total actions, minimum
                    // guaranteed actions per agent, EAC agents.
                    capabilities = new AgentPresenceCapabilities(maxTotalAgents, maxTotalActions, minAgentActions,maxEacAgents);
                }
            }

            // Read outside the lock; by this point the field has been assigned, or an exception
            // has already been thrown.
            return capabilities;
        }

        /// <summary>
        /// Apply System Defense Policy on action or action set.
        /// </summary>
        /// <param name="policyName">The System Defense policy name.</param>
        /// <param name="interfaceID">The network interface id.</param>
        public void SetSystemDefensePolicy(string policyName, Intel.Manageability.AgentPresence.NetworkInterface interfaceID)
        {
            // Looks up the policy by name, clears any policy already linked to the interface, then
            // creates an AMT_AgentPresenceInterfacePolicy link from the port (Antecedent) to the
            // policy (Dependent).
            try
            {
                // Get policy EPR
                var sd = amt.SystemDefense;
                System.Collections.ObjectModel.Collection<Intel.Manageability.SystemDefense.Policy> policies = sd.PolicyStore.GetAllPolicies();
                Intel.Manageability.SystemDefense.Policy policy = null;
                foreach (Intel.Manageability.SystemDefense.Policy p in policies)
                {
                    // The name match ignores case, and the first match wins: "Block" finds a
                    // policy stored as "block".
                    if (p.Name.ToLower() == policyName.ToLower())
                    {
                        policy = p;
                        break;
                    }
                }
                if (policy == null)
                {
                    // Thrown inside the try, so the first catch below rewraps it and keeps the
                    // PolicyDoesNotExist failure.
                    throw new AgentPresenceManageabilityException("There is no policy that is called " + policyName, "SetSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.PolicyDoesNotExist, "");
                }

                // remove existing policy
                try
                {
                    // Removing first keeps at most one System Defense policy linked to each
                    // interface, as far as this method is concerned.
                    RemoveSystemDefensePolicy(interfaceID);
                }
                catch (ManageabilityException me)
                {
                    // This text is produced by RemoveSystemDefensePolicy when its port settings
                    // probe finds the lan-less case, and is reported here as NotSupported.
                    if (me.Message.Contains("Cannot remove the wired System Defense policy in a lan-less machine"))
                    {
                        throw new AgentPresenceManageabilityException("Cannot set the wired System Defense Policy in a lan-less machine.", "SetSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.NotSupported, string.Empty);
                    }
                    else if (!me.InnerException.Message.Contains("There is no Agent Presence policy"))
                    {
                        throw;
                    }
                }

                //Get SystemDefensePolicy reference.
                IManagedReference SystemDefensePolicyInstance = Connection.NewReference(String.Format(AMT_SYSTEM_DEFENSE_POLICY_SQL, Convert.ToString(policy.InstanceID)));
                // Get EthernetPort reference 
                IManagedReference ethernetPortRef = Connection.NewReference(String.Format(CIM_ETHERNET_PORT_SQL, (int)interfaceID));

                //  Create AMT_AgentPresenceInterfacePolicy instance
                IManagedInstance association = Connection.NewInstance("AMT_AgentPresenceInterfacePolicy");
                association.SetProperty("Antecedent", ethernetPortRef);
                association.SetProperty("Dependent", SystemDefensePolicyInstance);
                // The link exists on the device only after Create succeeds; a failure lands in the
                // generic catch below.
                association.Create();
            }
            catch (AgentPresenceManageabilityException e)
            {
                // Rewrapping keeps Failure, Tip and PT_STATUS, for example PolicyDoesNotExist or
                // NotSupported.
                throw new AgentPresenceManageabilityException("Set policy failed: " + e.Message, "SetSystemDefensePolicy", this.machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
            catch (Exception e)
            {
                // Checks whether the port exists in order to pick the failure kind. Both
                // exceptions GetEthernetPortInstance throws carry NotSupported, so a missing port
                // yields NotSupported, while an existing port yields GeneralError below.
                try
                {
                    GetEthernetPortInstance(interfaceID);
                }
                catch (AgentPresenceManageabilityException agex)
                {
                    if (agex.Failure == AgentPresenceFailure.NotSupported)
                    {
                        throw new AgentPresenceManageabilityException("Set policy failed: " + e.Message, "SetSystemDefensePolicy", this.machineOrigin, agex.Failure, agex.Tip, agex.PT_STATUS, agex);
                    }
                }
                throw new AgentPresenceManageabilityException("Set policy failed: " + e.Message, "SetSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// Remove System Defense Policy on action or action set.
        /// </summary>
        /// <param name="interfaceID">The network interface id.</param>
        public void RemoveSystemDefensePolicy(Intel.Manageability.AgentPresence.NetworkInterface interfaceID)
        {
            // Deletes every link from this interface's port to an AMT_SystemDefensePolicy. Having
            // nothing to delete is an error (PolicyDoesNotExist), and transport faults are sorted
            // into lan-less, missing policy or general failure.
            bool policyExist = false;
            try
            {
                IManagedReference ethernetPortRef = Connection.NewReference(String.Format(CIM_ETHERNET_PORT_SQL, (int)interfaceID));
                IManagedReference agentPresencePolicyRef = Connection.NewReference("AMT_AgentPresenceInterfacePolicy");
                agentPresencePolicyRef.AddSelector("Antecedent", ethernetPortRef);
                // The WS-Management selector filter dialect limits the enumeration to links whose
                // Antecedent is this port.
                foreach (IWsmanItem item in agentPresencePolicyRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    if (item.Object.GetProperty("Dependent").IsA("AMT_SystemDefensePolicy"))
                    {
                        // Builds a reference from the link's Antecedent and Dependent and deletes
                        // the link; the loop goes on, so every matching link is removed.
                        item.Object.ToReference("Antecedent Dependent").Delete();
                        policyExist = true;
                    }
                }
                if (!policyExist)
                {
                    // Runs before the PolicyDoesNotExist throw, so a missing port is reported as
                    // NotSupported instead.
                    GetEthernetPortInstance(interfaceID);
                    string networkInterface = (interfaceID == Intel.Manageability.AgentPresence.NetworkInterface.Wired) ? "wired" : "wireless";
                    // This message becomes the InnerException message after the rewrap below, and
                    // SetSystemDefensePolicy matches on it.
                    throw new AgentPresenceManageabilityException("There is no Agent Presence policy for " + networkInterface + " in " + Client.Connection.Host, "RemoveSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.PolicyDoesNotExist, "");
                }
            }
            catch (AgentPresenceManageabilityException agex)
            {
                // Keeps the failure kind of the exceptions thrown above, including NotSupported
                // from the port check.
                throw new AgentPresenceManageabilityException("Remove policy failed.", "RemoveSystemDefensePolicy", this.machineOrigin, agex.Failure, agex.Tip, agex.PT_STATUS, agex);
            }
            catch (WsmanUnreachableException wsmanEx)
            {
                // Probes the first port settings instance; a "No route" reply is read as a machine
                // with no wired LAN. This probe runs for either interface.
                IManagedReference enhancedRef = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                bool chkNotSupported = false;
                try
                {
                    enhancedRef.Get();
                }
                catch (WsmanUnreachableException ex)
                {
                    if (ex.Message.Contains(NOT_EXIST_EXCEPTION))
                    {
                        chkNotSupported = true;
                    }
                }
                if (chkNotSupported)
                {
                    throw new AgentPresenceManageabilityException("Cannot remove the wired System Defense policy in a lan-less machine.", "RemoveSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.NotSupported, string.Empty, wsmanEx);
                }
                // An exception thrown inside this catch block is not handled by the catch clauses
                // below, so a NotSupported error from the port check leaves the method as it is.
                GetEthernetPortInstance(interfaceID);
                Intel.Manageability.SystemDefense.Policy policy = new Intel.Manageability.SystemDefense.Policy();
                try
                {
                    // Reads the linked policy again to choose between PolicyDoesNotExist and
                    // GeneralError.
                    policy = GetSystemDefensePolicy(interfaceID);
                }
                catch (Exception)
                {
                    throw new AgentPresenceManageabilityException("Remove policy failed.", "RemoveSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.GeneralError, "", wsmanEx);
                }
                // GetSystemDefensePolicy returns a policy with an empty Name when nothing is
                // linked, so this branch means there was nothing to remove.
                if (String.IsNullOrEmpty(policy.Name))
                {
                    string networkInterface = (interfaceID == Intel.Manageability.AgentPresence.NetworkInterface.Wired) ? "wired" : "wireless";
                    // The inner ManageabilityException carries the "There is no Agent Presence
                    // policy" text that SetSystemDefensePolicy checks for.
                    throw new AgentPresenceManageabilityException("Remove policy failed.", "RemoveSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.PolicyDoesNotExist, "", new ManageabilityException("There is no Agent Presence policy for " + networkInterface + " in " + Client.Connection.Host));
                }
                else
                {
                    // A policy is still linked, so the fault came from the removal itself.
                    throw new AgentPresenceManageabilityException("Remove policy failed.", "RemoveSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.GeneralError, "", wsmanEx);
                }
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Remove policy failed.", "RemoveSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// Get System Defense Policy.
        /// </summary>
        /// <param name="interfaceId">The network interface id.</param>
        /// <returns>The applied policy.</returns>
        public Intel.Manageability.SystemDefense.Policy GetSystemDefensePolicy(Intel.Manageability.AgentPresence.NetworkInterface interfaceId)
        {
            // Follows the port's AMT_AgentPresenceInterfacePolicy links to find the policy name,
            // then returns the matching policy from the store. It returns an empty Policy when
            // nothing is linked or the name is not in the store.
            try
            {
                string policyName = string.Empty;
                IManagedReference ethernetPortRef = Connection.NewReference(String.Format(CIM_ETHERNET_PORT_SQL, (int)interfaceId));
                IManagedReference agentPresencePolicyRef = Connection.NewReference("AMT_AgentPresenceInterfacePolicy");
                agentPresencePolicyRef.AddSelector("Antecedent", ethernetPortRef);
                // Each matching link overwrites policyName, so if there are several, the last one
                // enumerated wins.
                foreach (IWsmanItem item in agentPresencePolicyRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    if (item.Object.GetProperty("Dependent").IsA("AMT_SystemDefensePolicy"))
                    {
                        // Reads the linked AMT_SystemDefensePolicy instance itself to get its
                        // PolicyName.
                        policyName = item.Object.GetProperty("Dependent").Ref.Get().GetProperty("PolicyName").ToString();
                    }
                }
                // No link found: the port check throws NotSupported if the interface is missing,
                // and otherwise an empty Policy signals that nothing is linked.
                if (String.IsNullOrEmpty(policyName))
                {
                    GetEthernetPortInstance(interfaceId);
                    return new Intel.Manageability.SystemDefense.Policy();
                }
                else
                {
                    var sd = amt.SystemDefense;
                    foreach (Intel.Manageability.SystemDefense.Policy p in sd.PolicyStore.GetAllPolicies())
                    {
                        // Unlike SetSystemDefensePolicy, this match is case-sensitive.
                        if (p.Name == policyName)
                        {
                            return p;
                        }
                    }
                    // A linked name that is not in the store also gives an empty Policy.
                    return new Intel.Manageability.SystemDefense.Policy();
                }
            }
            catch (WsmanUnreachableException e)
            {
                // Only an exact "No route" message takes this path; any other message gives
                // GeneralError at the end of this catch.
                if (e.Message.Equals(NOT_EXIST_EXCEPTION))
                {
                    // Only the wired interface is probed for the lan-less case.
                    if (interfaceId == Intel.Manageability.AgentPresence.NetworkInterface.Wired)
                    {
                        IManagedReference enhancedRef = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                        try
                        {
                            // If the probe succeeds, or fails for another reason, the method goes
                            // on to check the port.
                            enhancedRef.Get();
                        }
                        catch (WsmanUnreachableException ex)
                        {
                            if (ex.Message.Contains(NOT_EXIST_EXCEPTION))
                            {
                                throw new AgentPresenceManageabilityException("Cannot get the wired System Defense policy in a lan-less machine.", "GetSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.NotSupported, string.Empty, e);
                            }
                        }
                    }
                    // The port exists, so the missing link is reported as "no policy" (an empty
                    // Policy), not as an error.
                    GetEthernetPortInstance(interfaceId);
                    return new Intel.Manageability.SystemDefense.Policy();
                }
                throw new AgentPresenceManageabilityException("Failed to get Agent Presence policy: " + e.Message, "GetSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
            catch (Exception e)
            {
                // This also catches the NotSupported exception thrown by the port check inside the
                // try; unless the wired lan-less probe matches, it becomes GeneralError.
                if (interfaceId == Intel.Manageability.AgentPresence.NetworkInterface.Wired)
                {
                    IManagedReference enhancedRef = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                    try
                    {
                        enhancedRef.Get();
                    }
                    catch (WsmanUnreachableException ex)
                    {
                        if (ex.Message.Contains(NOT_EXIST_EXCEPTION))
                        {
                            throw new AgentPresenceManageabilityException("Cannot get the wired System Defense policy in a lan-less machine.", "GetSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.NotSupported, string.Empty,e);
                        }
                    }
                }
                throw new AgentPresenceManageabilityException("Failed to get Agent Presence policy: " + e.Message, "GetSystemDefensePolicy", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// Set WatchDog expiration actions
        /// </summary>
        /// <param name="watchDogExpirationAction">the expiration action.</param>
        public void SetExpirationAction(Intel.Manageability.AgentPresence.WatchDogExpirationAction watchDogExpirationAction)
        {

            // CompareVersions returns a negative value when the device version is lower: "10.5"
            // against "11.0" is rejected, while "11.0" gives zero and is allowed.
            if (Utils.CompareVersions(majorVersion + "." + minorVersion, "11.0")<0)
            {
                throw new AgentPresenceManageabilityException("WatchDog Expiration Action is supported only in Intel AMT version 11.0 and above.", "SetExpirationAction", this.machineOrigin, AgentPresenceFailure.NotSupported, "");
            }

            // Read, modify, then Put back: properties that are not set below keep the values
            // already on the device.
            IManagedReference watchdogActionRef = Connection.NewReference(WatchDog_Action_SQL);
            try
            {
                IManagedInstance instance = watchdogActionRef.Get();
                if(instance == null)
                {
                    throw new AgentPresenceManageabilityException("Cannot set expiration action as AMT has no Instance of IPS_WatchDogAction", "SetExpirationAction", this.machineOrigin, AgentPresenceFailure.GeneralError, "");
                }
                // Enum values are sent as their decimal numbers.
                instance.SetProperty("HeciWatchDogExpirationAction", ((ushort)watchDogExpirationAction.HeciWatchDogExpirationAction).ToString());
                instance.SetProperty("AgentPresenceWatchDogExpirationAction", ((ushort)watchDogExpirationAction.AgentPresenceWatchDogExpirationAction).ToString());
                // A null timeout leaves the device's current Timeout unchanged.
                if (watchDogExpirationAction.TimeoutInterval != null)
                {
                    instance.SetProperty("Timeout", watchDogExpirationAction.TimeoutInterval.Value.ToString());
                }
                if (watchDogExpirationAction.ReArmReset != null)
                {
                    // Booleans are lowercased to "true" or "false", matching the other boolean
                    // properties in this file.
                    instance.SetProperty("ReArmReset", watchDogExpirationAction.ReArmReset.ToString().ToLower());
                }

                watchdogActionRef.Put(instance);
            }
            catch (AgentPresenceManageabilityException)
            {
                // Lets this method's own exceptions, such as the missing-instance one, through
                // without a second wrap.
                throw;
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to set expiration action", "SetExpirationAction", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// Get WatchDog expiration actions
        /// </summary>
        /// <returns>WatchDogExpirationAction object</returns>
        public Intel.Manageability.AgentPresence.WatchDogExpirationAction GetExpirationAction()
        {
            if (Utils.CompareVersions(majorVersion + "." + minorVersion, "11.0") < 0)
            {
                throw new AgentPresenceManageabilityException("WatchDog Expiration Action is supported only in Intel AMT version 11.0 and above.", "GetExpirationAction", this.machineOrigin, AgentPresenceFailure.NotSupported, "");
            }

            IManagedReference watchdogActionRef = Connection.NewReference(WatchDog_Action_SQL);
            Intel.Manageability.AgentPresence.WatchDogExpirationAction expirationAction = null;
            try
            {
                IManagedInstance instance = watchdogActionRef.Get();
                if (instance == null)
                {
                    throw new AgentPresenceManageabilityException("Cannot get expiration action as AMT has no Instance of IPS_WatchDogAction", "GetExpirationAction", this.machineOrigin, AgentPresenceFailure.GeneralError, "");
                }
                // Enum.Parse accepts the numeric string, and a number with no named member still
                // parses into the enum.
                Intel.Manageability.AgentPresence.ExpirationAction heciExpAction =
                    (Intel.Manageability.AgentPresence.ExpirationAction)Enum.Parse(typeof(Intel.Manageability.AgentPresence.ExpirationAction), instance.GetProperty("HeciWatchDogExpirationAction").ToString());
                Intel.Manageability.AgentPresence.ExpirationAction agentPresenceExpAction =
                    (Intel.Manageability.AgentPresence.ExpirationAction)Enum.Parse(typeof(Intel.Manageability.AgentPresence.ExpirationAction), instance.GetProperty("AgentPresenceWatchDogExpirationAction").ToString());
                // Both values are always filled after a successful read, even though the types
                // allow null.
                UInt32? timeoutInterval = Convert.ToUInt32(instance.GetProperty("Timeout").ToString());
                bool? reArmReset = Convert.ToBoolean(instance.GetProperty("ReArmReset").ToString()) ;

                expirationAction = new WatchDogExpirationAction(heciExpAction, agentPresenceExpAction, timeoutInterval, reArmReset);
            }
            catch (AgentPresenceManageabilityException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to get expiration action", "GetExpirationAction", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }

            // Every failure throws, so a returned value is never null.
            return expirationAction;
        }

        /// <summary>
        /// Enables or disables Actions on WatchDogs.
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="actionEnabled"></param>
        public void ApplyActionOnWatchDog(string applicationName, bool actionEnabled)
        {
            // The same version gate as the expiration action methods: below 11.0 the call is
            // rejected before any remote request.
            if (Utils.CompareVersions(majorVersion + "." + minorVersion, "11.0") < 0)
            {
                throw new AgentPresenceManageabilityException("WatchDog Expiration Action is supported only in Intel AMT version 11.0 and above.", "ApplyActionOnWatchDog", this.machineOrigin, AgentPresenceFailure.NotSupported, "");
            }
            string name = EncodeName(applicationName);
            // The watchdog is identified by its encoded name and passed as a reference parameter
            // to the method on the watchdog action instance.
            IManagedReference agentWatchdogRef = Connection.NewReference(String.Format(AMT_AGENT_PRESENCE_SQL, name));
            IManagedReference watchdogActionRef = Connection.NewReference(WatchDog_Action_SQL);

            uint pt_status;
            try
            {
                IManagedInstance InputParameters = watchdogActionRef.CreateMethodInput("ApplyActionOnWatchDog");
                InputParameters.SetProperty("AgentPresenceWatchDog", agentWatchdogRef);
                InputParameters.SetProperty("ActionEnable", actionEnabled.ToString().ToLower());
                // A ReturnValue that is missing or not a number counts as a call failure and is
                // reported as GeneralError.
                pt_status = Convert.ToUInt32(watchdogActionRef.InvokeMethod(InputParameters).GetProperty("ReturnValue").ToString());
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to apply action on WatchDog", "ApplyActionOnWatchDog", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
            // The status checks sit outside the try, so their exceptions are not wrapped again.
            if (pt_status != 0)
            {
                if (pt_status == PT_STATUS_NOT_SUPPORTED)
                {
                    throw new AgentPresenceManageabilityException("Failed to apply Action on WatchDog: Not supported.", "ApplyActionOnWatchDog", machineOrigin, AgentPresenceFailure.NotSupported, "");
                }
                else if (pt_status == PT_STATUS_FAILED)
                {
                    throw new AgentPresenceManageabilityException("Failed to apply Action on WatchDog.", "ApplyActionOnWatchDog", machineOrigin, AgentPresenceFailure.GeneralError, "");
                }
                else
                {
                    throw new AgentPresenceManageabilityException("Failed to apply Action on WatchDog: Unknown reason.", "ApplyActionOnWatchDog", machineOrigin, AgentPresenceFailure.GeneralError,"");
                }
            }
        }

        /// <summary>
        /// Delete all existing agents.
        /// </summary>
        public void DeleteAllAgents()
        {
            // Collects every watchdog first and deletes afterwards, so deletions do not change the
            // set being enumerated.
            try
            {
                List<IManagedInstance> watchdogs = new List<IManagedInstance>();
                //Enumerating existing watchdogs
                foreach (IWsmanItem watchdog in Connection.NewReference("AMT_AgentPresenceWatchdog").Enumerate(null, null))
                {
                    watchdogs.Add(watchdog.Object);
                }
                //Deleting each watchdog
                foreach (IManagedInstance watchdog in watchdogs)
                {
                    // The delete reference is keyed by the instance's DeviceID alone.
                    watchdog.ToReference("DeviceID").Delete();
                }
            }
            catch (WsmanUnreachableException e)
            {
                // A "No route" fault, whether from enumerating or from deleting, counts as success
                // and the method returns at that point.
                if (e.Message.Contains(NOT_EXIST_EXCEPTION))
                {
                    //Not necessary doing anything, deletion succeeded
                    return;
                }
                else
                {
                    throw new AgentPresenceManageabilityException("Delete all agents failed", "DeleteAllAgents", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);

                }
            }
            catch (Exception ex)
            {
                throw new AgentPresenceManageabilityException("Delete all agents failed", "DeleteAllAgents", this.machineOrigin, AgentPresenceFailure.GeneralError, "", ex);
            }
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Counts the other agents that already have at least one EAC action, compared by
        /// application name, and throws when the count reaches the capability limit. It is called
        /// only after AddAction has failed, to give a specific reason.
        /// </summary>
        private void ValidateActionEacLimit(Intel.Manageability.AgentPresence.Agent agent, List<Intel.Manageability.AgentPresence.Agent> allAgents)
        {
            int eacAgetns = 0;
            
            foreach (Intel.Manageability.AgentPresence.Agent existingAgent in allAgents)
            {
                foreach (AgentAction existingAction in existingAgent.Actions)
                {
                    // The break counts each agent at most once however many EAC actions it has,
                    // and agents with the new agent's name are not counted.
                    if (existingAction.ActionEAC && existingAgent.ApplicationName != agent.ApplicationName)
                    {
                        eacAgetns++;
                        break;
                    }
                }
                // The check runs after each agent rather than after the loop: with a limit of 2,
                // it throws as soon as the second other EAC agent is counted. An empty list never
                // throws.
                int MaxEacAgents = GetGeneralCapabilities().MaxToatalEacAgents;
                if (eacAgetns >= MaxEacAgents)
                {
                    throw new ManageabilityException(string.Format("Cannot add an agent with action \"eac\": Limit of {0} agents with action \"eac\".", MaxEacAgents));
                }
            }
        }

        // Validate total action limit on creation.
        private void ValidateActionLimit(Intel.Manageability.AgentPresence.Agent agent, List<Intel.Manageability.AgentPresence.Agent> allAgents)
        {
            // Each agent is guaranteed MinAgentActions slots, and the rest of MaxTotalActions
            // forms a shared pool for actions beyond that minimum. Agents at or below the minimum
            // never hit this check.
            AgentPresenceCapabilities capabilities = GetGeneralCapabilities();
            if (agent.Actions.Count > capabilities.MinAgentActions)
            {
                int existingActionsCount = 0;
                // Example: MaxTotalActions 64, MinAgentActions 2 and MaxTotalAgents 16 give a pool
                // of 64 - 32 = 32 extra slots.
                int leftOverSpots = (capabilities.MaxTotalActions - capabilities.MinAgentActions * capabilities.MaxTotalAgents);

                foreach (Intel.Manageability.AgentPresence.Agent existingAgent in allAgents)
                {
                    // Only other agents count; one with the same name is the agent being created
                    // or rolled back.
                    if (existingAgent.Actions.Count > capabilities.MinAgentActions && agent.ApplicationName != existingAgent.ApplicationName)
                    {
                        existingActionsCount = existingActionsCount + (existingAgent.Actions.Count - capabilities.MinAgentActions);
                    }
                }
                int availableLeftOverSpots = leftOverSpots - existingActionsCount;
                // Example: other agents with 5 and 10 actions use 3 + 8 = 11 extra slots; a new
                // agent with 25 actions needs 23 more, so the total is 34.
                int total = existingActionsCount + (agent.Actions.Count - capabilities.MinAgentActions);
                int maxAvailableAction = availableLeftOverSpots + capabilities.MinAgentActions;

                // 34 > 32 throws; the message offers 32 - 11 + 2 = 23 actions as the most that can
                // still be added.
                if (total > leftOverSpots)
                {
                    throw new AgentPresenceManageabilityException(String.Format("Cannot add an agent with {0} actions, the maximum number of available actions that can be added is {1}.", agent.Actions.Count, maxAvailableAction), "ValidateActionLimit", this.machineOrigin, AgentPresenceFailure.MaxLimitReached, "");
                }
            }
        }

        // Create the list of actions of an agent.
        private List<Intel.Manageability.AgentPresence.AgentAction> DisplayAgentStatesAndActions(IManagedInstance watchdog)
        {
            // Two hops: the watchdog's CIM_ConcreteDependency links give
            // AMT_StateTransitionCondition references, and each transition's own links give its
            // watchdog action. Each pair becomes one AgentAction.
            List<Intel.Manageability.AgentPresence.AgentAction> actions = new List<Intel.Manageability.AgentPresence.AgentAction>();

            //Getting AMT_StateTransitionCondition instances
            List<IManagedReference> stateTransitions = new List<IManagedReference>();
            // DeviceID already holds the encoded name, so it is formatted into the query without
            // calling EncodeName again.
            string encodedAppName = watchdog.GetProperty("DeviceID").ToString();
            IManagedReference watchdogRef = Connection.NewReference(String.Format(AMT_AGENT_PRESENCE_SQL, encodedAppName));
            IManagedReference watchdogStateTransitionConditionRef = Connection.NewReference("CIM_ConcreteDependency");
            watchdogStateTransitionConditionRef.AddSelector("Antecedent", watchdogRef);

            // Enumerating the CIM_ConcreteDependency instances.
            try
            {
                // References are gathered first and fetched afterwards, so the enumeration
                // finishes before any Get is made.
                foreach (IWsmanItem item in watchdogStateTransitionConditionRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    // Checking if the dependent is AMT_StateTransitionCondition.
                    if (item.Object.GetProperty("Dependent").IsA("AMT_StateTransitionCondition"))
                    {
                        // Getting AMT_StateTransitionCondition reference.
                        IManagedReference stateTransitionRef = item.Object.GetProperty("Dependent").Ref;
                        //adding the reference to the list.
                        stateTransitions.Add(stateTransitionRef);
                    }
                }
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to get all AMT_StateTransitionCondition instances.", "DisplayAgentStatesAndActions", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
            
            // These are reassigned on every pass, so no value carries over from one transition to
            // the next.
            ActionSystemDefense? sd;
            bool? actionEac;
            bool eventOnTransition = false;
            IManagedReference actionEPR = null;
            IManagedInstance actionInstance;

            // For each state iterate its actions
            foreach (IManagedReference stateTransition in stateTransitions)
            {
                IManagedInstance instanceTransition;
                try
                {    // Get Transition reference
                    instanceTransition = stateTransition.Get();
                    actionEPR = this.GetAgentPresenceWatchdogActionEPR(stateTransition);
                    // A transition with no linked action throws; the catch below rewraps it with
                    // an inner exception.
                    if(actionEPR == null)
                    {
                        throw new AgentPresenceManageabilityException("Failed to get AMT_AgentPresenceWatchdogAction reference.", "DisplayAgentStatesAndActions", this.machineOrigin, AgentPresenceFailure.GeneralError, "");
                    }
                    actionInstance = actionEPR.Get();
                }
                catch (Exception e)
                {
                    throw new AgentPresenceManageabilityException("Failed to get AMT_AgentPresenceWatchdogAction instance.", "DisplayAgentStatesAndActions", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
                }


                // OldState and NewState arrive as numbers and are cast straight to AgentState.
                AgentState oldState = (AgentState)(Convert.ToUInt16(instanceTransition.GetProperty("OldState").ToString()));
                AgentState newState = (AgentState)(Convert.ToUInt16(instanceTransition.GetProperty("NewState").ToString()));
                eventOnTransition = actionInstance.GetProperty("EventOnTransition").ToString() == "true";
                if (actionInstance.GetProperty("ActionSd").IsNull == false)
                {
                    // "0" maps to ActivatePolicy, and any other non-null value maps to
                    // DeactivatePolicy.
                    sd = (actionInstance.GetProperty("ActionSd").ToString() == "0") ? ActionSystemDefense.ActivatePolicy : ActionSystemDefense.DeactivatePolicy;
                }
                else
                {
                    sd = null;
                }
                // EAC is read only on versions below 18.0; from 18.0 up, actions are built without
                // an EAC value.
                if(Utils.CompareVersions(majorVersion + "." + minorVersion, "18.0") < 0)
                {
                    actionEac = GetActionEac(actionEPR);
                }
                else
                {
                    actionEac = null;
                }

                AgentAction action = null;
                // Chooses one of four constructor overloads depending on whether an EAC value and
                // a System Defense value are present.
                if (actionEac.HasValue && sd.HasValue)
                {
                    action = new Intel.Manageability.AgentPresence.AgentAction(oldState, newState, eventOnTransition, sd.Value, actionEac.Value);
                }
                else if (actionEac.HasValue)
                {
                    action = new Intel.Manageability.AgentPresence.AgentAction(oldState, newState, eventOnTransition, actionEac.Value);
                }
                else if (sd.HasValue)
                {
                    action = new Intel.Manageability.AgentPresence.AgentAction(oldState, newState, eventOnTransition, sd.Value);
                }
                else
                {
                    action = new Intel.Manageability.AgentPresence.AgentAction(oldState, newState, eventOnTransition);
                }
                actions.Add(action);
            }
            return actions;
        }

        // Get ActionEAC value from AMT_AgentPresenceWatchdogAction
        private bool? GetActionEac(IManagedReference agentPresenceWatchdogActionRef)
        {
            // Returns a value only when the call reports "0" and ActionEac is present; any other
            // result gives null, which makes the caller use an overload without EAC.
            try
            {
                IManagedInstance inputParams = agentPresenceWatchdogActionRef.CreateMethodInput("GetActionEac");
                IManagedInstance output = agentPresenceWatchdogActionRef.InvokeMethod(inputParams);
                if (output.GetProperty("ReturnValue").ToString() == "0" && output.GetProperty("ActionEac").IsNull == false)
                {
                    return output.GetProperty("ActionEac").ToString() == "true";
                }
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to get an actionEac.", "GetActionEac", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
            return null;
        }

        // Get AgentPresenceWatchdogAction instance from StateTransitionCondition instance.
        private IManagedReference GetAgentPresenceWatchdogActionEPR(IManagedReference stateTransitionRef)
        {
            // Returns the first linked AMT_AgentPresenceWatchdogAction, or null if the transition
            // has none.
            IManagedReference association = Connection.NewReference("CIM_ConcreteDependency");
            association.AddSelector("Antecedent", stateTransitionRef);
            try
            {
                foreach (IWsmanItem item in association.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    if (item.Object.GetProperty("Dependent").IsA("AMT_AgentPresenceWatchdogAction"))
                    {
                        return item.Object.GetProperty("Dependent").Ref;
                    }
                }
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to get AMT_AgentPresenceWatchdogAction instance.", "GetAgentPresenceWatchdogActionEPR", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
            return null;
        }

        // Create list of Agent objects from list of AgentPresenceWatchdog instances.
        private List<Intel.Manageability.AgentPresence.Agent> SetHLAPIAgents(List<IManagedInstance> agentWatchdogs)
        {
            List<Intel.Manageability.AgentPresence.Agent> agents = new List<Intel.Manageability.AgentPresence.Agent>();
            // Agents that convert to null are dropped, but an exception for any one watchdog fails
            // the whole list.
            foreach (IManagedInstance watchdog in agentWatchdogs)
            {
                Intel.Manageability.AgentPresence.Agent agent = this.SetHLAPIAgent(watchdog);
                if (agent != null)
                {
                    agents.Add(agent);
                }
            }
            return agents;
        }

        // Create an Agent object from an AgentPresenceWatchdog instances.
        private Intel.Manageability.AgentPresence.Agent SetHLAPIAgent(IManagedInstance watchdog)
        {
            // Actions are read first, making remote calls, even when the watchdog is then
            // discarded below.
            List<Intel.Manageability.AgentPresence.AgentAction> action = DisplayAgentStatesAndActions(watchdog);

            // Getting AMT_AgentPresenceWatchdog instance properties
            string monitoredEntityDescription = watchdog.GetProperty("MonitoredEntityDescription").ToString();
            ushort startupInterval = Convert.ToUInt16(watchdog.GetProperty("StartupInterval").ToString());
            ushort timeoutInterval = Convert.ToUInt16(watchdog.GetProperty("TimeoutInterval").ToString());

            Intel.Manageability.AgentPresence.Agent agent = null;

            //Making sure the properties are valid.
            if (!String.IsNullOrEmpty(monitoredEntityDescription)&&action.Count>0)
            {   
                 // The description is used as the application name; CreateAgent stores the raw
                 // name there and the encoded name in DeviceID.
                 agent = new Intel.Manageability.AgentPresence.Agent(monitoredEntityDescription, action, startupInterval, timeoutInterval);
                 agent.DeviceID = watchdog.GetProperty("DeviceID").ToString();
                 agent.CurrentState = (AgentState)(Convert.ToUInt16(watchdog.GetProperty("CurrentState").ToString()));
                // Optional properties are copied only when the device reports them; otherwise the
                // Agent keeps its own defaults.
                if (!watchdog.GetProperty("TimerResolution").IsNull)
                   agent.TimerResolution = Convert.ToInt32(watchdog.GetProperty("TimerResolution").ToString());
                if (!watchdog.GetProperty("MonitoredEntity").IsNull)
                   agent.MonitoredEntity = Convert.ToInt32(watchdog.GetProperty("MonitoredEntity").ToString());
                if (!watchdog.GetProperty("EnabledState").IsNull)
                   agent.EnabledState = Convert.ToInt32(watchdog.GetProperty("EnabledState").ToString());
            }
            return agent;
        }

        // Read all AMT_AgentPresenceWatchdog.
        private List<IManagedInstance> GetAgentPresenceInstances()
        {
            // Returns every watchdog on the device, in enumeration order; any fault is reported as
            // GeneralError.
            List<IManagedInstance> agentWatchdogs = new List<IManagedInstance>();

            //Enumerating AMT_AgentPresenceWatchdog instances
            try
            {
                foreach (IWsmanItem item in Connection.NewReference("AMT_AgentPresenceWatchdog").Enumerate(null, null))
                {
                    //for each enumerated AMT_AgentPresenceWatchdog instance
                    agentWatchdogs.Add(item.Object);
                }
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to get all AMT_AgentPresenceWatchdog instances.", "GetAgentPresenceInstances", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
            return agentWatchdogs;
        }

        // Read one AMT_AgentPresenceWatchdog.
        private IManagedInstance GetAgentPresenceInstance(string applicationName)
        {
            try
            {
                string name = EncodeName(applicationName);
                return Connection.NewReference(String.Format(AMT_AGENT_PRESENCE_SQL, name)).Get();
            }
            catch (WsmanUnreachableException e)
            {
                // Only the "No route" fault becomes AgentDoesNotExist; RemoveAndGetExistAgent
                // turns that into null, and GetAgent passes the failure kind on.
                if (e.Message.Contains(NOT_EXIST_EXCEPTION))
                {
                    throw new AgentPresenceManageabilityException(e.Message, "GetAgentPresenceInstance", this.machineOrigin, AgentPresenceFailure.AgentDoesNotExist, "", e);
                }
                throw new AgentPresenceManageabilityException("Getting this Agent failed: " + e.Message, "GetAgentPresenceInstance", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
            }
            catch (Exception ex)
            {
                throw new AgentPresenceManageabilityException("Get AMT_AgentPresenceWatchdog instance failed.", "GetAgentPresenceInstance", this.machineOrigin, AgentPresenceFailure.GeneralError, "", ex);
            }
        }

        // Read one CIM_EthernetPort instance.
        private IManagedInstance GetEthernetPortInstance(Intel.Manageability.AgentPresence.NetworkInterface interfaceID)
        {
            // Checks the cache again inside the lock, so concurrent callers fetch a port only
            // once.
            IManagedReference ethernetPortRef;
            try
            {
                if (interfaceID == Intel.Manageability.AgentPresence.NetworkInterface.Wired)
                {
                    lock(wiredPortLock)
                    {
                        if (ethernetPortWired == null)
                        {
                            // The cache uses WIRED_KEY and WIRELESS_KEY, while the policy methods
                            // format the enum's integer into the same query.
                            ethernetPortRef = Connection.NewReference(String.Format(CIM_ETHERNET_PORT_SQL, WIRED_KEY));
                            ethernetPortWired = ethernetPortRef.Get();
                        }
                    }
                    return ethernetPortWired;
                }
                else
                {
                    lock (wirelessPortLock)
                    {
                        if (ethernetPortWireless == null)
                        {
                            ethernetPortRef = Connection.NewReference(String.Format(CIM_ETHERNET_PORT_SQL, WIRELESS_KEY));
                            ethernetPortWireless = ethernetPortRef.Get();
                        }
                    }
                    return ethernetPortWireless;
                }
            }
            catch (Exception e)
            {
                // Set the cached instance to null.
                if (interfaceID == Intel.Manageability.AgentPresence.NetworkInterface.Wired)
                {
                    lock (wiredPortLock)
                    {
                        ethernetPortWired = null;
                    }
                    // Probes the first port settings instance; a "No route" reply means a machine
                    // with no wired LAN.
                    IManagedReference enhancedRef = Connection.NewReference("SELECT * FROM AMT_EthernetPortSettings WHERE InstanceID='Intel(r) AMT Ethernet Port Settings 0'");
                    // if wired network interface is not ehanced, in empty amt AMT_EthernetPortSettings exist while CIM_EthernetPort don't
                    try
                    {
                        enhancedRef.Get();
                    }
                    catch (WsmanUnreachableException ex)
                    {
                        if (ex.Message.Contains(NOT_EXIST_EXCEPTION))
                        {
                            // Both exits of this catch throw NotSupported; callers such as
                            // SetSystemDefensePolicy depend on that failure kind.
                            throw new AgentPresenceManageabilityException("Cannot get the wired CIM_EthernetPort instance in a lan-less machine.", "GetEthernetPortInstance", this.machineOrigin, AgentPresenceFailure.NotSupported, string.Empty, e);
                        }
                    }
                }
                else
                {
                    lock (wirelessPortLock)
                    {
                        ethernetPortWireless = null;
                    }
                }
                string networkInterface = (interfaceID == Intel.Manageability.AgentPresence.NetworkInterface.Wired) ? "wired" : "wireless";
                // Reached for the wireless interface, or for the wired one when the probe does not
                // show the lan-less case.
                throw new AgentPresenceManageabilityException("Get CIM_EthernetPort instance failed, Network interface " + networkInterface + " does not exist in " + Client.Connection.Host, "GetEthernetPortInstance", this.machineOrigin, AgentPresenceFailure.NotSupported, "", e);
            }
        }

        // Adding actions to AgentPresenceWatchdog instance.
        private void CreateActions(Intel.Manageability.AgentPresence.Agent agent)
        {
            // Adds each action through the watchdog's AddAction method, in list order. Any failure
            // deletes the whole watchdog, including actions already added, and then throws.
            string name = EncodeName(agent.ApplicationName);
            IManagedReference instance = Connection.NewReference(String.Format(AMT_AGENT_PRESENCE_SQL, name));

            // iterate over actions and assigin to agent presence
            foreach (Intel.Manageability.AgentPresence.AgentAction action in agent.Actions)
            {
                uint pt_status;
                try
                {
                    IManagedInstance InputParameters = instance.CreateMethodInput("AddAction");
                    InputParameters.SetProperty("OldState", ((ushort)(action.OldState)).ToString());
                    InputParameters.SetProperty("NewState", ((ushort)(action.NewState)).ToString());
                    InputParameters.SetProperty("EventOnTransition", action.EventOnTransition.ToString().ToLower());
                    if (action.ActionSystemDefense != null)
                    {
                        // The nullable enum is cast to a nullable ushort, so its decimal number is
                        // sent.
                        InputParameters.SetProperty("ActionSd", ((ushort?)action.ActionSystemDefense).ToString());
                    }
                    if (majorVersion >= 4)
                    {
                        // ActionEac is sent only when actionEacEx is set, and its value comes from
                        // ActionEAC.
                        if (action.actionEacEx != null)
                        {
                            InputParameters.SetProperty("ActionEac", action.ActionEAC.ToString().ToLower());
                        }
                    }
                    pt_status = Convert.ToUInt32(instance.InvokeMethod(InputParameters).GetProperty("ReturnValue").ToString());
                }
                catch (Exception e)
                {
                    // Rollback comes first; if DeleteAgent throws, its exception replaces the one
                    // below.
                    DeleteAgent(agent.ApplicationName);
                    throw new AgentPresenceManageabilityException("Failed to add action", "CreateActions", this.machineOrigin, AgentPresenceFailure.GeneralError, "", e);
                }

                if (pt_status != 0)
                {
                    // rollback
                    DeleteAgent(agent.ApplicationName);
                    // Validate how many actions we can add to agent.
                    List<IManagedInstance> agents = GetAgentPresenceInstances();
                    List<Intel.Manageability.AgentPresence.Agent> allAgents = SetHLAPIAgents(agents);

                    // May throw a more specific MaxLimitReached error; if it does not throw, the
                    // generic error below is used.
                    if (pt_status == PT_STATUS_MAX_LIMIT_REACHED)
                    {
                        ValidateActionLimit(agent, allAgents);
                    }
                    // The EAC limit check runs only for EAC actions on devices with majorVersion 4
                    // or higher.
                    if (action.ActionEAC && majorVersion >= 4)
                    {
                        ValidateActionEacLimit(agent, allAgents);
                    }

                    // other errors
                    throw new AgentPresenceManageabilityException("Agent creation failed: " + ErrorCodes.StatusCodes.ToString((ErrorCodes.PT_STATUS)pt_status), "CreateActions", this.machineOrigin, AgentPresenceFailure.GeneralError, "");
                }
            }
        }

        // Create AgentPresenceWatchdog instance.
        private void CreateAgent(Intel.Manageability.AgentPresence.Agent agent)
        {
            // The encoded name becomes the DeviceID that every later query and deletion uses.
            string name = EncodeName(agent.ApplicationName);

            IManagedInstance newInstance = Connection.NewInstance("AMT_AgentPresenceWatchdog");
            // The other key properties are set to a fixed "N/A".
            newInstance.SetProperty("CreationClassName", "N/A");
            newInstance.SetProperty("SystemCreationClassName", "N/A");
            newInstance.SetProperty("SystemName", "N/A");
            newInstance.SetProperty("DeviceID", name);
            newInstance.SetProperty("StartupInterval", agent.StartupInterval.ToString());
            newInstance.SetProperty("TimeoutInterval", agent.TimeoutInterval.ToString());
            // The raw application name is stored as the description, which SetHLAPIAgent reads
            // back as the agent's name.
            newInstance.SetProperty("MonitoredEntityDescription", agent.ApplicationName);
            try
            {
                // There is no existence check first; whether a DeviceID that is already in use is
                // accepted depends on the device, and any failure becomes GeneralError.
                newInstance.Create();
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to create AMT_AgentPresenceWatchdog instance.", "CreateAgent", this.machineOrigin, AgentPresenceFailure.GeneralError, string.Empty, e);
            }
        }

        #endregion
    }
}
