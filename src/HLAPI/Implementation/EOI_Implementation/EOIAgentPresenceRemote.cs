/*
 * Maps agent presence operations onto an AMT device's remote agent watchdog SOAP service, and uses
 * the circuit breaker service to check which network interfaces support system defense. Agents are
 * enumerated, read together with their actions, created in two calls (the entry, then its action
 * list), and deleted by a device ID derived from the application name. An update is meant to run
 * as RemoveAndGetExistAgent followed by CreateAgent(agent, backup), with the old agent that the
 * first call returns passed as the backup. System defense policies are bound to the wired or
 * wireless interface by reading the device's whole hardware policy array, editing it and writing
 * it back. Each non-success service status is turned into an exception carrying the host and
 * machine origin, and capabilities are queried once and then cached under a lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Intel.Manageability;
using Intel.Manageability.AgentPresence;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.SystemDefense;
using AgentWatchdogRemoteInterface;
using Constants = Intel.Manageability.ErrorCodes;
using CircuitBreakerInterface;
using CircuitBreakerHardwarePolicyType = AgentWatchdogRemoteInterface.CircuitBreakerHardwarePolicyType;

namespace HLAPI.Implementation.EOI_Implementation
{
    /// <summary>
    /// Agent remote implementation , Remote ATCmodule.
    /// </summary>
    internal class EOIAgentPresenceRemote : SharedFunctions, HLAPI.AgentPresence.IAgentPresenceRemoteInternal, IDisposable
    {
        /// <summary>
        /// Guards the lazy fill of agentCapabilities in GetGeneralCapabilities, so concurrent first
        /// callers don't both query the device and both assign the cache.
        /// </summary>
        private readonly object syncObj = new Object();

        /// <summary>
        /// Carries every agent watchdog call, including the read and write of the hardware policy
        /// array used by the system defense methods of this class.
        /// </summary>
        private AgentWatchdogRemoteService agentRemoteService;
        /// <summary>
        /// Used only by CheckEnabledNetworkInterface, to query which network interfaces the device
        /// reports in its circuit breaker capabilities.
        /// </summary>
        private CircuitBreakerService systemDefenceService;
        /// <summary>
        /// Null until the first successful capabilities query and never changed afterwards; it
        /// stays null when a query fails, so a later call tries again.
        /// </summary>
        private AgentPresenceCapabilities agentCapabilities;

        /// <summary>
        /// Host name from the WS-Management connection; it appears only in exception messages.
        /// </summary>
        private string clientHost;

        /// <summary>
        /// Gives access to the system defense policy store, which maps policy names to the handles
        /// written into the hardware policy array and maps those handles back to policies.
        /// </summary>
        private IAMTInstance amt;
        /// <summary>
        /// Connection address passed as the machine origin of every exception this class raises.
        /// </summary>
        private string machineOrigin;

        /// <summary>
        /// Compared with the HardwareID of hardware policy entries after the NetworkInterface value
        /// is cast to uint; WIRED also selects the interface name shown in one error message.
        /// </summary>
        private const uint WIRED = 0;       // System defense network interface: wired
        private const uint WIRELESS = 1;    // System defense network interface: wireless

        /// <summary>
        /// Makes Dispose idempotent, so the two SOAP services are disposed at most once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// EOIAgentPresenceRemote constructor
        /// </summary>
        /// <param name="context">AMTInstanceManager object</param>
        public EOIAgentPresenceRemote(AMTInstanceManager context)
        {
            // Both SOAP services are initialized from the same connection info of the manager, so
            // agent and circuit breaker calls go through one connection setup.
            agentRemoteService = new AgentWatchdogRemoteService();
            HLAPI.General.SOAPConnection.SOAPServiceInit(agentRemoteService, context.ConnectionInfoEX);

            systemDefenceService = new CircuitBreakerService();
            HLAPI.General.SOAPConnection.SOAPServiceInit(systemDefenceService, context.ConnectionInfoEX);

            clientHost = context.WsManClient.Connection.Host;
            amt = context;
            machineOrigin = context.WsManConnection.Address;
        }

        /// <summary>
        /// Removes and gets existing agent.
        /// </summary>
        /// <param name="agent">Agent</param>
        /// <returns>Exist agent</returns>
        public Agent RemoveAndGetExistAgent(Agent agent)
        {
            // Enumeration runs outside the try below, so a failure here leaves with GetAgents' own
            // message and source instead of being rewrapped by this method.
            ConsoleWatchdogEntryType[] allAgents = GetAgents();
            Agent existAgent = null;
            try
            {
                ConsoleWatchdogEntryType updateAgent;
                // updateAgent receives the last entry whose description equals the name exactly
                // (case-sensitive), or null when no entry matches.
                int howMuch = GetMuchAgentCount(agent.ApplicationName, allAgents, out updateAgent);

                // Example: two device entries both described as "Mail" give howMuch 2, so the
                // update is refused with DuplicateAgent before anything is deleted.
                if (howMuch > 1)
                {
                    throw new AgentPresenceManageabilityException("There are more than one agent with the name: " + agent.ApplicationName, "RemoveAndGetExistAgent", machineOrigin, AgentPresenceFailure.DuplicateAgent, String.Empty);
                }

                if (howMuch > 0)
                {
                    // The stored agent is read with its actions before deletion; this object is
                    // the return value that the caller can pass as the backup to CreateAgent.
                    existAgent = GetAgentByEOIAgent(updateAgent);

                    // An agent that compares equal to the stored one is reported as not changed,
                    // and nothing is deleted.
                    if (existAgent == agent)
                    {
                        throw new AgentPresenceManageabilityException("agent " + agent.ApplicationName + " was not changed", "RemoveAndGetExistAgent", machineOrigin, AgentPresenceFailure.DuplicateAgent, String.Empty);
                    }

                    // From here the device has no agent of this name until the caller creates the
                    // new one, so a caller that stops after this method loses the old agent.
                    this.DeleteAgent(agent.ApplicationName);
                }
            }
            catch (AgentPresenceManageabilityException e)
            {
                // Any agent presence failure inside the try, including from GetAgentByEOIAgent and
                // DeleteAgent, is rewrapped with this method as source, keeping Failure, Tip and
                // PT_STATUS.
                throw new AgentPresenceManageabilityException("Failed to create or update agent from " + clientHost + ".", "RemoveAndGetExistAgent", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }

            // Null when no agent had this name, which turns the following CreateAgent call into a
            // plain create with nothing to restore.
            return existAgent;
        }

        /// <summary>
        /// Creates new agent.
        /// </summary>
        /// <param name="agent">Agent to create</param>
        /// <param name="backupAgent">Agent to create if the first one fails</param>
        public void CreateAgent(Agent agent, Agent backupAgent)
        {
            // The requested agent is tried first; the private overload already removes a
            // half-created agent when setting its actions fails.
            try
            {
                CreateAgent(agent);
            }
            catch (AgentPresenceManageabilityException e1)
            {
                // A backup, such as the agent returned by RemoveAndGetExistAgent, is recreated so
                // the device is not left without the old agent.
                if (backupAgent != null)
                {
                    try
                    {
                        CreateAgent(backupAgent);
                    }
                    catch (AgentPresenceManageabilityException e2)
                    {
                        // When the backup fails as well, this exception carries the backup's
                        // Failure and Tip but the first attempt's PT_STATUS.
                        throw new AgentPresenceManageabilityException("Failed to update agent from " + clientHost + ".", "CreateAgent", machineOrigin, e2.Failure, e2.Tip, e1.PT_STATUS, e2);
                    } 
                }

                // Also reached after the backup was recreated, so the caller still receives the
                // first attempt's failure even when the old agent is back in place.
                throw new AgentPresenceManageabilityException("Failed to create or update agent from " + clientHost + ".", "CreateAgent", machineOrigin, e1.Failure, e1.Tip, e1.PT_STATUS, e1);
            }
        }

        /// <summary>
        /// Deletes agent by name.
        /// </summary>
        /// <param name="applicationName">Agent name</param>
        public void DeleteAgent(string applicationName)
        {
            // The device ID is derived from the name with the same conversion CreateAgent uses, so
            // an agent is deleted by the name it was created with.
            byte[] deviceID = SharedFunctions.ConvertApplicationNameToByteArray(applicationName);

            uint tmpStatus;
            try
            {
                // Transport or SOAP errors are wrapped as GeneralError here; a returned
                // non-success status is handled separately below with a more specific failure
                // where possible.
                tmpStatus = this.agentRemoteService.ConsoleWatchdogDelete(deviceID, null);
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Delete Agent from:" + clientHost + " with the name: " + applicationName + " failed. Check that the application name is correct, " + e.Message, "DeleteAgent", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }
          
            if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
            {
                AgentPresenceFailure failure = AgentPresenceFailure.GeneralError;
                // Status 2053 is reported as AgentDoesNotExist; any other non-success status is
                // reported as GeneralError.
                if (tmpStatus == 2053)
                {
                    failure = AgentPresenceFailure.AgentDoesNotExist;
                }
                throw new AgentPresenceManageabilityException("Delete Agent from:" + clientHost + " with the name: " + applicationName + " failed. Check that the application name is correct, PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString(), "DeleteAgent", machineOrigin, failure, String.Empty, new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString()));
            }
        }

        /// <summary>
        /// Deletes all agents.
        /// </summary>
        public void DeleteAllAgents()
        {
            ConsoleWatchdogEntryType[] agentEntities;
            try
            {
                // Entries are enumerated first and then deleted one by one by their own AgentID,
                // so application names play no part in this method.
                uint tmpStatus = this.agentRemoteService.ConsoleWatchdogEnumerate(out agentEntities);

                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                }

                // An empty enumeration deletes nothing and succeeds; otherwise the loop stops at
                // the first failing delete, agents deleted before it stay deleted and the rest
                // remain.
                foreach (ConsoleWatchdogEntryType agentEntity in agentEntities)
                {
                    tmpStatus = this.agentRemoteService.ConsoleWatchdogDelete(agentEntity.AgentID, null);
                    if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, whether from the enumeration or from any delete, becomes
                // GeneralError with the underlying message appended.
                throw new AgentPresenceManageabilityException("Failed to delete all agents from " + clientHost + " ," + e.Message, "DeleteAllAgents", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }
        }

        /// <summary>
        /// Gets agent by name
        /// </summary>
        /// <param name="applicationName">Agent name</param>
        /// <returns>Agent instance</returns>
        public Agent GetAgent(string applicationName)
        {
            try
            {
                // A failure in GetAgents or GetActions arrives as an
                // AgentPresenceManageabilityException and is rewrapped below with its Failure
                // kept.
                ConsoleWatchdogEntryType[] allAgents = GetAgents(); 
                foreach (ConsoleWatchdogEntryType agent in allAgents)
                {
                    // Exact, case-sensitive comparison; the first matching entry is returned and
                    // later duplicates are ignored, unlike in RemoveAndGetExistAgent.
                    if (agent.AgentDescription == applicationName)
                    {
                        return ConvertFromEOIAgentToHLAPIAgent(agent, this.GetActions(agent.AgentID));
                    }
                }
            }
            catch (AgentPresenceManageabilityException e)
            {
                throw new AgentPresenceManageabilityException("Failed to get the agent from " + clientHost + ", " + e.Message, "GetAgent", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }

            // Reached when no entry matched, including when the device holds no agents at all.
            throw new AgentPresenceManageabilityException("The Agent: " + applicationName + " does not exist in " + clientHost, "GetAgent", machineOrigin, AgentPresenceFailure.AgentDoesNotExist, String.Empty, new ManageabilityException("Get AMT_AgentPresenceWatchdog instance failed."));
        }

        /// <summary>
        /// Gets all agents.
        /// </summary>
        /// <returns>Array of agents</returns>
        public List<Agent> GetAllAgents()
        {
            try
            {
                // Each agent costs one extra GetActions call, so n agents take n + 1 service
                // calls, and a failure on any of them aborts the whole list.
                ConsoleWatchdogEntryType[] allAgents = GetAgents();
                
                List<Agent> allAgentsList = new List<Agent>();
                foreach (ConsoleWatchdogEntryType agent in allAgents)
                {
                    allAgentsList.Add(ConvertFromEOIAgentToHLAPIAgent(agent, this.GetActions(agent.AgentID)));
                }

                return allAgentsList;
            }
            catch (AgentPresenceManageabilityException e)
            {
                throw new AgentPresenceManageabilityException("Failed to get all agents from " + clientHost + " ," + e.Message, "GetAllAgents", machineOrigin, e.Failure, e.Tip, e.PT_STATUS, e);
            }
        }

        /// <summary>
        /// Gets general capabilities.
        /// </summary>
        /// <returns>General capabilities</returns>
        public AgentPresenceCapabilities GetGeneralCapabilities()
        {
            // Once set, the field is never reassigned, so the read after the lock returns the same
            // cached object to every caller.
            lock (syncObj)
            {
                if (agentCapabilities == null)
                {
                    try
                    {
                        AgentPresenceCapabilitiesType capabilitiesObject;

                        // Sent only on the first call or after an earlier query failed.
                        uint tmpStatus = this.agentRemoteService.ConsoleWatchdogQueryCapabilities(out capabilitiesObject);

                        if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                        {
                            throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                        }

                        // The three uint values are cast to int in the order maximum agents,
                        // maximum actions, guaranteed per-agent action list size;
                        // ValidateActionLimit computes its limits from them.
                        agentCapabilities = new AgentPresenceCapabilities((int)capabilitiesObject.MaxTotalAgents,
                                                                           (int)capabilitiesObject.MaxTotalActions,
                                                                           (int)capabilitiesObject.MinGuaranteedActionListSize);
                    }
                    catch (Exception e)
                    {
                        // The lock is released as the exception leaves, and agentCapabilities
                        // stays null for the next attempt.
                        throw new AgentPresenceManageabilityException("Failed to get the capabilities from " + clientHost + " ," + e.Message, "GetGeneralCapabilities", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
                    }
                }
            }
            
            return agentCapabilities;
        }

        /// <summary>
        /// Sets system defense policy.
        /// </summary>
        /// <param name="policyName">Policy Name</param>
        /// <param name="interfaceId">Network interface ID</param>
        public void SetSystemDefensePolicy(string policyName, NetworkInterface interfaceId)
        {            
            CircuitBreakerHardwarePolicyType[] allPolicies;
            uint policyHandle;
            uint policyIndex;

            try
            {
                // The name is resolved to its handle first, so an unknown policy fails with
                // PolicyDoesNotExist before the device policy array is read or written.
                policyHandle = GetHandleByPolicyName(policyName);
            }
            catch (AgentPresenceManageabilityException e)
            {
                // Rewrapped only to name this method as the source, keeping the message, origin,
                // failure and inner exception of GetHandleByPolicyName.
                throw new AgentPresenceManageabilityException(e.Message, "SetSystemDefensePolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
            }
     
            try
            {
                // The device keeps one array of hardware policy entries; it is read whole, edited
                // and written back whole, so an entry for the other interface is kept.
                uint tmpStatus = agentRemoteService.ConsoleWatchdogGetCbPolicy(out allPolicies);

                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                }
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to get the policy from " + clientHost + ".", "SetSystemDefensePolicy", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }

            // Example: the device holds one entry for wireless (1) and wired (0) is requested; the
            // array grows to two, the existing entry stays at index 0 and the new one goes to
            // index 1. If the single entry is already for this interface, it is replaced at index
            // 0.
            if (allPolicies.Length == 1)
            {
                 if (allPolicies[0].HardwareID == (uint)interfaceId)
                 {
                     policyIndex = 0;
                 }
                 else
                 {
                     Array.Resize(ref allPolicies, 2);
                     policyIndex = 1;
                 }
            }
            else if (allPolicies.Length == 2)
            {
                // With two entries, the entry whose HardwareID equals this interface is
                // overwritten in place.
                policyIndex = (uint)Array.FindIndex(allPolicies, e => e.HardwareID == (uint)interfaceId);
            }
            else
            {
                 // An empty array, or one of any other length, is replaced by a single new entry,
                 // so afterwards only the requested interface has a policy.
                 allPolicies = new CircuitBreakerHardwarePolicyType[1];
                 policyIndex = 0;
            }

            // A fresh entry is built instead of editing the old one, so only HardwareID and
            // PolicyCreationHandle are sent for this interface.
            allPolicies[policyIndex] = new  CircuitBreakerHardwarePolicyType();
            allPolicies[policyIndex].HardwareID = (uint)interfaceId;
            allPolicies[policyIndex].PolicyCreationHandle = policyHandle;

            try
            {
                uint tmpStatus = this.agentRemoteService.ConsoleWatchdogSetCbPolicy(allPolicies);
               
                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                }
            }
            catch (Exception e)
            {
                // After a failed write, the capability check chooses between NotSupported and
                // GeneralError; if the check itself fails, its ManageabilitySystemDefenseException
                // leaves this method instead.
                if (!this.CheckEnabledNetworkInterface(interfaceId))
                {
                    throw new AgentPresenceManageabilityException("Failed to set the policy: " + policyName + " from " + clientHost + ", reason: network interface " + interfaceId.ToString() + " doesn't supported.", "SetSystemDefensePolicy", machineOrigin, AgentPresenceFailure.NotSupported, String.Empty, e);
                }
                throw new AgentPresenceManageabilityException("Failed to set the policy: " + policyName + " from " + clientHost + ".", "SetSystemDefensePolicy", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }
        }

        /// <summary>
        /// Gets system defense policy.
        /// </summary>
        /// <param name="interfaceId">Network interface ID</param>
        /// <returns>System Defense policy</returns>
        public Policy GetSystemDefensePolicy(NetworkInterface interfaceId)
        {
            try
            {
                CircuitBreakerHardwarePolicyType[] hardwarePolicies;
                // Reads the same hardware policy array that SetSystemDefensePolicy writes.
                uint tmpStatus = agentRemoteService.ConsoleWatchdogGetCbPolicy(out hardwarePolicies);

                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                }

                // Policies are matched on InstanceID against the stored PolicyCreationHandle, the
                // same value GetHandleByPolicyName returns when a policy is set.
                Collection<Policy> policies = this.amt.SystemDefense.PolicyStore.GetAllPolicies();

                int policyIndex = -1;
                // Only the first entry for this interface is considered.
                policyIndex = Array.FindIndex(hardwarePolicies, e => e.HardwareID == (uint)interfaceId);

                if (policyIndex != -1)
                {
                    foreach (Policy policy in policies)
                    {
                        if (policy.InstanceID == hardwarePolicies[policyIndex].PolicyCreationHandle)
                        {
                            return policy;
                        }
                    }
                }
                else
                {
                    // With no entry for the interface, the capability check decides: a supported
                    // interface falls through to an empty Policy, an unsupported one raises an
                    // exception.
                    if (!this.CheckEnabledNetworkInterface(interfaceId))
                    {
                        throw new AgentPresenceManageabilityException("Failed to remove policy from " + clientHost + ", reason: network interface " + interfaceId.ToString() + " doesn't supported.", "GetSystemDefensePolicy", machineOrigin, AgentPresenceFailure.NotSupported, String.Empty);
                    }
                }

                // An empty Policy is returned both when the interface has no entry and when its
                // handle matches no policy in the store.
                return new Policy();
            }
            catch (Exception e)
            {
                // Any exception raised inside the try, including the one thrown above, leaves as
                // GeneralError with the original as inner exception.
                throw new AgentPresenceManageabilityException("Failed to get the policy from " + clientHost + ".", "GetSystemDefensePolicy", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }
        }

        /// <summary>
        /// Deletes System Defense policy.
        /// </summary>
        /// <param name="interfaceId">Network interface ID</param>
        public void RemoveSystemDefensePolicy(NetworkInterface interfaceId)
        {
            CircuitBreakerHardwarePolicyType[] allPolicies;
            CircuitBreakerHardwarePolicyType[] policyHWArray;

            try
            {
                // Same whole-array read, edit and write as in SetSystemDefensePolicy.
                uint tmpStatus = agentRemoteService.ConsoleWatchdogGetCbPolicy(out allPolicies);

                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                }
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to get the policy from " + clientHost + ".", "RemoveSystemDefensePolicy", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }

            // Example: entries for wired (0) and wireless (1), removing wired, give a one-slot
            // array holding a copy of the wireless entry. With only a wired entry, the new array
            // is empty and the write leaves no policy on the device.
            if (Array.FindIndex(allPolicies, e => e.HardwareID == (uint)interfaceId) != -1)
            {
                policyHWArray = new CircuitBreakerHardwarePolicyType[allPolicies.Length - 1];
                
                int indexAnotherHWDevice = -1;
                // Only the first entry for another interface is copied into slot 0.
                indexAnotherHWDevice = Array.FindIndex(allPolicies, e => e.HardwareID != (uint)interfaceId);

                if (indexAnotherHWDevice != -1)
                {
                    policyHWArray[0] = new CircuitBreakerHardwarePolicyType();
                    policyHWArray[0].HardwareID = allPolicies[indexAnotherHWDevice].HardwareID;
                    policyHWArray[0].PolicyCreationHandle = allPolicies[indexAnotherHWDevice].PolicyCreationHandle;
                }
            }
            else
            {
                // No entry for the interface: an unsupported interface gives NotSupported, a
                // supported one gives PolicyDoesNotExist.
                if (!this.CheckEnabledNetworkInterface(interfaceId))
                {
                    throw new AgentPresenceManageabilityException("Failed to remove policy from " + clientHost + ", reason: network interface " + interfaceId.ToString() + " doesn't supported.", "RemoveSystemDefensePolicy", machineOrigin, AgentPresenceFailure.NotSupported, String.Empty);
                }
                // Any value other than WIRED is named wireless in the message.
                string interfaceName = (uint)interfaceId == WIRED ? "wired" : "wireless";
                throw new AgentPresenceManageabilityException("Remove Agent Presence policy failed, there is no Agent Presence policy for " + interfaceName + " in " + clientHost, "RemoveSystemDefensePolicy", machineOrigin, AgentPresenceFailure.PolicyDoesNotExist, String.Empty, new ManageabilityException("Remove System Defense policy failed"));
            } 

            try
            {
                // policyHWArray is assigned whenever this line is reached, because the else branch
                // above always throws.
                uint tmpStatus = agentRemoteService.ConsoleWatchdogSetCbPolicy(policyHWArray);
                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                }
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to delete the policy from " + clientHost + ".", "RemoveSystemDefensePolicy", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }
        }

        /// <summary>
        /// This member and the next two always throw NotSupported, whatever their arguments.
        /// </summary>
        public void SetExpirationAction(WatchDogExpirationAction watchDogExpirationAction)
        {
            throw new AgentPresenceManageabilityException("WatchDog Expiration Action is not supported in COM interface.", "SetExpirationAction", machineOrigin, AgentPresenceFailure.NotSupported, String.Empty);
        }

        public WatchDogExpirationAction GetExpirationAction()
        {
           throw new AgentPresenceManageabilityException("WatchDog Expiration Action is not supported in COM interface.", "GetExpirationAction", machineOrigin, AgentPresenceFailure.NotSupported, String.Empty);
        }

        public void ApplyActionOnWatchDog(string applicationName, bool actionEnabled)
        {
            throw new AgentPresenceManageabilityException("WatchDog Expiration Action is not supported in COM interface.", "ApplyActionOnWatchDog", machineOrigin, AgentPresenceFailure.NotSupported, String.Empty);
        }

        /// <summary>
        /// Gets system defence policy handle
        /// </summary>
        /// <param name="policyName">Policy Name</param>
        /// <returns>uint policyHandle</returns>
        private uint GetHandleByPolicyName(string policyName)
        {
            // Policies are fetched from the store on each call; the first one whose name matches
            // ignoring case, using the current culture's lowercasing, supplies the handle.
            Collection<Policy> systemDefencePolicies = this.amt.SystemDefense.PolicyStore.GetAllPolicies();
            foreach (Policy policy in systemDefencePolicies)
            {
                if (policy.Name.ToLower() == policyName.ToLower())
                {
                    return policy.InstanceID;
                }
            }
            // Reached when no policy name matches, including when the store is empty.
            throw new AgentPresenceManageabilityException("The Policy: " + policyName + " does not exist in " + clientHost, "GetHandleByPolicyName", machineOrigin, AgentPresenceFailure.PolicyDoesNotExist, String.Empty, new ManageabilityException("Set System Defense policy failed "));
        }

        /// <summary>
        /// Creates new agent.
        /// </summary>
        /// <param name="newAgent">Agent to create</param>
        private void CreateAgent(Agent newAgent)
        {
            // Uses the same name-to-ID conversion as DeleteAgent, so the ID used for the action
            // call below is the one the agent is created with.
            byte[] deviceID = SharedFunctions.ConvertApplicationNameToByteArray(newAgent.ApplicationName);

            uint tmpStatus;
            try
            {
                // Creation is two calls: this one creates the entry with its description, timeout
                // and startup intervals, and the next one sets its actions under the same device
                // ID.
                tmpStatus = agentRemoteService.ConsoleWatchdogCreate(deviceID, newAgent.ApplicationName, newAgent.TimeoutInterval, newAgent.StartupInterval, null);
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException(e.Message, "CreateAgent", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }

            if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
            {
                AgentPresenceFailure failure = AgentPresenceFailure.GeneralError;
                // Only the max-limit status gets a specific failure; every other status is
                // reported as GeneralError.
                if (tmpStatus == (uint)Constants.PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED)
                {
                    failure = AgentPresenceFailure.MaxLimitReached;
                }
                throw new AgentPresenceManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString(), "CreateAgent", machineOrigin, failure, String.Empty, new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString()));
            }

            try
            {
                tmpStatus = this.agentRemoteService.ConsoleWatchdogSetActions(deviceID, ConvertFromHLAPIActionToEOIAction(newAgent.Actions), null);

                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString() + "(Create Actions)");
                }
            }
            catch (Exception e)
            {
                // The entry created above is removed so a failed action list doesn't leave an
                // agent without its actions; if this delete fails, its exception leaves instead.
                DeleteAgent(newAgent.ApplicationName);

                // With the agent removed, its action count is checked against the remaining
                // agents; when over the limit, MaxLimitReached with the allowed count replaces the
                // generic error below.
                ValidateActionLimit(newAgent, GetAllAgents());

                throw new AgentPresenceManageabilityException(e.Message, "CreateAgent", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }
        }

        /// <summary>
        /// Gets all agents .
        /// </summary>
        /// <returns>array of ConsoleWatchdogEntryType objects </returns>
        private ConsoleWatchdogEntryType[] GetAgents()
        {
            try
            {
                ConsoleWatchdogEntryType[] allAgents;

                // Every failure, including a non-success status, is wrapped as GeneralError with
                // the underlying message appended.
                uint tmpStatus = this.agentRemoteService.ConsoleWatchdogEnumerate(out allAgents);

                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                }

                return allAgents;
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to get all agents from " + clientHost + " ," + e.Message, "GetAgents", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }
        }

        /// <summary>
        /// Gets all actions of one agent by the agent ID.
        /// </summary>
        /// <param name="deviceId">AgentID</param>
        /// <returns>ConsoleWatchdogActionType array</returns>
        private ConsoleWatchdogActionType[] GetActions(Byte[] deviceId)
        {
            try
            {
                ConsoleWatchdogActionType[] actions;

                // A non-success status for any one agent fails the whole call, and callers
                // building lists abort with it.
                uint tmpStatus = this.agentRemoteService.ConsoleWatchdogGetActions(deviceId, null, out actions);

                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                }

                return actions;
            }
            catch (Exception e)
            {
                throw new AgentPresenceManageabilityException("Failed to get actions from " + clientHost + " ," + e.Message, "GetActions", machineOrigin, AgentPresenceFailure.GeneralError, String.Empty, e);
            }
        }

        /// <summary>
        /// Converts Agent object from EOI format to HLAPI.
        /// </summary>
        /// <param name="agent">EOI agent object</param>
        /// <param name="actions">EOI actions object</param>
        /// <returns>HLAPI.Agent object</returns>
        private static Agent ConvertFromEOIAgentToHLAPIAgent(ConsoleWatchdogEntryType agent, ConsoleWatchdogActionType[] actions)
        {
            // AgentID bytes are exposed Base64-encoded as DeviceID, and State is cast by numeric
            // value to AgentState, so both enumerations must keep matching values.
            return new Agent(agent.AgentDescription, ConvertFromEOIActionToHLAPIAction(actions), agent.AgentStartupTime, agent.AgentHeartbeatTime)
            {
                 CurrentState = ((AgentState)agent.State),
                 DeviceID = Convert.ToBase64String(agent.AgentID)
            };
        }

        /// <summary>
        /// Converts Agent action from EOI format to HLAPI.
        /// </summary>
        /// <param name="actions">EOI actions object</param>
        /// <returns>List of HLAPI.AgentAction objects</returns>
        private static List<AgentAction> ConvertFromEOIActionToHLAPIAction(ConsoleWatchdogActionType[] actions)
        {
            // Output keeps the device's action order, one AgentAction per entry.
            List<AgentAction> hlapiActions = new List<AgentAction>();
            foreach (ConsoleWatchdogActionType action in actions)
            {
                // ActionCbSpecified alone chooses the system defense action: true reads as
                // ActivatePolicy, false as DeactivatePolicy; ActionCb is not read, and the last
                // constructor argument is always false.
                AgentAction hlapiAction = new AgentAction((AgentState)action.OldState, (AgentState)action.NewState, action.ActionEventOnTransition, action.ActionCbSpecified ? ActionSystemDefense.ActivatePolicy : ActionSystemDefense.DeactivatePolicy, (false));
                hlapiActions.Add(hlapiAction);
            }
            return hlapiActions;
        }

        /// <summary>
        /// Converts Agent action from HLAPI format to EOI.
        /// </summary>
        /// <param name="actions">HLAPI actions object</param>
        /// <returns>Array of ConsoleWatchdogActionType objects</returns>
        private static ConsoleWatchdogActionType[] ConvertFromHLAPIActionToEOIAction(List<AgentAction> actions)
        {
            // One entry per action in list order; an empty list gives an empty array, which is
            // still sent to the device.
            ConsoleWatchdogActionType[] eoiActions = new ConsoleWatchdogActionType[actions.Count];
            for (int i = 0; i < actions.Count; i++)
            {
                eoiActions[i] = new ConsoleWatchdogActionType();
                eoiActions[i].OldState = (byte)actions[i].OldState;
                eoiActions[i].NewState = (byte)actions[i].NewState;
                eoiActions[i].ActionEventOnTransition = actions[i].EventOnTransition;
                // A null value leaves ActionCb at its default.
                if (actions[i].ActionSystemDefense != null)
                {
                    eoiActions[i].ActionCb = ((ushort)actions[i].ActionSystemDefense);
                }
                // Only ActivatePolicy sets ActionCbSpecified, so DeactivatePolicy and null both
                // read back as DeactivatePolicy through ConvertFromEOIActionToHLAPIAction.
                eoiActions[i].ActionCbSpecified = (actions[i].ActionSystemDefense == ActionSystemDefense.ActivatePolicy ? true : false);
            }
            return eoiActions;
        }

        /// <summary>
        /// Validate that the number of actions still does not exceeds the limitation.
        /// </summary>
        /// <param name="agent">agent that is trying to update</param>
        /// <returns>throws exception if the limit is exceeded</returns>
        private void ValidateActionLimit(Agent agent, List<Agent> allAgents)
        {
            // May query the device if capabilities are not cached yet, and throws the capabilities
            // failure if that query fails.
            AgentPresenceCapabilities capabilites = GetGeneralCapabilities();

            // There is no limitation on actions that the Agent can have
            // as long as the total actions in the system is not passed the limitation.
            if (agent.Actions.Count > capabilites.MinAgentActions)
            {
                int totalActions = 0;

                // calculate the maximum actions of each agent except the agent that is updated
                foreach (Agent systemAgent in allAgents)
                {
                    // Each agent gets MinAgentActions actions free; only the part above that draws
                    // from the shared pool. The agent being validated is skipped by name so it is
                    // not counted twice.
                    if (systemAgent.Actions.Count > capabilites.MinAgentActions && agent.ApplicationName != systemAgent.ApplicationName)
                    {
                        totalActions += (systemAgent.Actions.Count - capabilites.MinAgentActions);
                    }
                }

                // Total actions that can be throughout the system
                int totalActionsAllowed = (capabilites.MaxTotalActions - capabilites.MinAgentActions * capabilites.MaxTotalAgents);
                // Maximum actions that can be added by the updated agent
                int maxActionsToadd = totalActionsAllowed - totalActions;

                totalActions += (agent.Actions.Count - capabilites.MinAgentActions);

                if (totalActions > totalActionsAllowed)
                {
                    // The message reports maxActionsToadd + MinAgentActions as the largest list
                    // this agent could have, 5 + 2 = 7 in the example above.
                    throw new AgentPresenceManageabilityException(String.Format("Cannot add an agent with {0} actions, the maximum number of actions that can be added is {1}.", agent.Actions.Count, maxActionsToadd + capabilites.MinAgentActions), "ValidateActionLimit", machineOrigin, AgentPresenceFailure.MaxLimitReached, String.Empty);
                }
            }
        }

        /// <summary>
        /// Gets the Count Of Agents With same name.
        /// </summary>
        /// <param name="applicationName">Agent name</param>
        /// <returns>count of agents</returns>
        private static int GetMuchAgentCount(string applicationName, ConsoleWatchdogEntryType[] allAgents, out ConsoleWatchdogEntryType updateAgent)
        {
            // Counts exact, case-sensitive matches; zero leaves updateAgent null, and several
            // leave it at the last match.
            int muchAgent = 0;
            updateAgent = null;
            foreach (ConsoleWatchdogEntryType agent in allAgents)
            {
                if (applicationName == agent.AgentDescription)
                {
                    muchAgent++;
                    updateAgent = agent;
                }
            }

            return muchAgent;
        }

        /// <summary>
        /// Returns the HLAPI Agent from the EOI ConsoleWatchdogEntryType.
        /// </summary>
        /// <param name="EOIAgent">EOI agent object</param>
        /// <returns>HLAPI.Agent object</returns>
        private Agent GetAgentByEOIAgent(ConsoleWatchdogEntryType EOIAgent)
        {
            // One GetActions call for the given entry.
            return ConvertFromEOIAgentToHLAPIAgent(EOIAgent, this.GetActions(EOIAgent.AgentID));
        }

        /// <summary>
        /// Check that the network interface is supported by the platform by quring for policy capabilities. 
        /// </summary>
        /// <param name="networkInterface">Network interface ID</param>
        /// <returns>true/false if can find the interface.</returns>
        private bool CheckEnabledNetworkInterface(NetworkInterface networkInterface)
        {
            // The circuit breaker capabilities are queried on every call; the result is true when
            // any reported hardware entry has this interface's ID.
            try
            {
                uint flags;
                uint maxNumOfPolicies;
                CircuitBreakerCapabilitiesType[] hardwarePolicies;

                uint tmpStatus = systemDefenceService.CbQueryCapabilities(out flags, out maxNumOfPolicies, out hardwarePolicies);
                if (tmpStatus != (uint)Constants.PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("PT_STATUS = " + ((Constants.PT_STATUS)tmpStatus).ToString());
                }

                bool ret = false;
                foreach (CircuitBreakerCapabilitiesType hardwarePolicy in hardwarePolicies)
                {
                    if (hardwarePolicy.HardwareID == (uint)networkInterface)
                    {
                        ret = true;
                    }
                }

                return ret;
            }
            catch (Exception e)
            {
                // Any failure, including a non-success status, is raised as a system defense
                // exception with AMTFailure, unlike the agent presence exceptions used elsewhere
                // in this class.
                throw new ManageabilitySystemDefenseException("Failed to get the interface " + networkInterface.ToString() + " from " + clientHost + " : " + e.Message, "CheckEnabledNetworkInterface", machineOrigin, SDFailures.AMTFailure, String.Empty, e, String.Empty);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // The SOAP services are released only on the Dispose() path; the flag is set in either
            // case so a second call does nothing.
            if (disposing)
            {
                agentRemoteService.Dispose();
                systemDefenceService.Dispose();
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
