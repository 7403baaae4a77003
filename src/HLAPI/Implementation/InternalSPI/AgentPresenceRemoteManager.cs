/*
 * Exposes remote management of agent-presence agents, watchdog expiration actions and system
 * defense policies. Each operation does its input checks locally and then makes one delegated call
 * to the WS-Management implementation. The one exception is CreateOrUpdateAgent, which removes any
 * existing agent and then creates the new one. AgentPresenceManageabilityException is rethrown as
 * a new exception whose operation name is the public method. Message, machine, failure, tip and
 * status are copied, and the original's inner exception is passed on in place of the original.
 * Other exception types propagate unchanged. Unlike the local manager, this class keeps no state
 * of its own beyond the delegate.
 */
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using System;
using System.Collections.Generic;
using Intel.Manageability.AgentPresence;
using HLAPI.AgentPresence;
using HLAPI.Implementation.CimFrameworkSPIImpl;

namespace HLAPI.Implementation.InternalSPI
{
    class AgentPresenceRemoteManager     : BaseImpl, IAgentPresenceRemote, IDisposable
         {

         /// <summary>
         /// The only collaborator; every public operation ends in exactly one or two calls on it.
         /// </summary>
         private IAgentPresenceRemoteInternal remote;

         private const string AMT_VERSION_3_2 = "3.2";

         private bool _disposed;

             public AgentPresenceRemoteManager(AMTInstanceManager context)
                : base(context)
        {
            // Bound to the given connection context for the lifetime of this instance.
            remote = new HLAPI.Implementation.CimFrameworkSPIImpl.AgentPresenceRemoteWSMAN(context);
        }

             #region Server

             /// <summary>
             /// Rejects null, then validates the action list before any device call, so an agent
             /// with conflicting actions never causes an existing agent to be removed.
             /// </summary>
             public void CreateOrUpdateAgent(Agent newAgent)
             {
                 if (newAgent == null)
                 {
                     throw new ManageabilityIllegalInputException("Agent cannot be null");
                 }

                 ValidateActions(newAgent);

                 try
                 {
                     // Removal comes first, and whatever existing agent it returns is handed to
                     // CreateAgent.
                     var existAgent = remote.RemoveAndGetExistAgent(newAgent);
                     remote.CreateAgent(newAgent, existAgent);

                 }
                 catch (AgentPresenceManageabilityException ex)
                 {
                     throw new AgentPresenceManageabilityException(ex.Message, "CreateOrUpdateAgent", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
                 }
             }

             public void DeleteAgent(String applicationName)
             {
                 // DeleteAgent and GetAgent share these checks: a null or empty name, or one
                 // longer than 16 characters (a 17-character name, for example), is rejected with
                 // ManageabilityIllegalInputException before anything is sent.
                 if (string.IsNullOrEmpty(applicationName))
                 {
                     throw new ManageabilityIllegalInputException("Application name can not be null or empty.");
                 }
                 if (applicationName.Length > 16)
                 {
                     throw new ManageabilityIllegalInputException("ApplicationName's max length is 16 characters.");
                 }
                 try
                 {
                     remote.DeleteAgent(applicationName);
                 }
                 catch (AgentPresenceManageabilityException ex)
                 {
                     throw new AgentPresenceManageabilityException(ex.Message, "DeleteAgent", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
                 }
             }

             /// <summary>
             /// Takes no input, so it only delegates and rewraps.
             /// </summary>
             public void DeleteAllAgents()
             {
                 try
                 {
                     remote.DeleteAllAgents();
                 }
                 catch (AgentPresenceManageabilityException e)
                 {
                     throw new AgentPresenceManageabilityException(e.Message, "DeleteAllAgents", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
                 }
             }

             public Agent GetAgent(String applicationName)
             {
                 if (string.IsNullOrEmpty(applicationName))
                 {
                     throw new ManageabilityIllegalInputException("Application name can not be null or empty.");
                 }
                 if (applicationName.Length > 16)
                 {
                     throw new ManageabilityIllegalInputException("ApplicationName's max length is 16 characters.");
                 }
                 try
                 {
                     return remote.GetAgent(applicationName);
                 }
                 catch (AgentPresenceManageabilityException ex)
                 {
                     throw new AgentPresenceManageabilityException(ex.Message, "GetAgent", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
                 }
             }

             /// <summary>
             /// Returns the delegate's list as-is; no filtering or copying happens here.
             /// </summary>
             public List<Agent> GetAllAgents()
             {

                 try
                 {
                     return remote.GetAllAgents();
                 }
                 catch (AgentPresenceManageabilityException e)
                 {
                     throw new AgentPresenceManageabilityException(e.Message, "GetAllAgents", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
                 }
             }

             public AgentPresenceCapabilities GetGeneralCapabilities()
             {
                 try
                 {
                     return remote.GetGeneralCapabilities();
                 }
                 catch (AgentPresenceManageabilityException ex)
                 {
                     throw new AgentPresenceManageabilityException(ex.Message, "GetGeneralCapabilities", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
                 }
             }

             /// <summary>
             /// Only policyName is checked; interfaceId goes to the delegate unchecked.
             /// </summary>
             public void SetSystemDefensePolicy(string policyName, NetworkInterface interfaceId)
             {
                                                  if (string.IsNullOrEmpty(policyName))
                 {
                     throw new ManageabilityIllegalInputException("Policy name can not be null or empty.");
                 }

                 try
                 {
                     remote.SetSystemDefensePolicy(policyName, interfaceId);
                 }
                 catch (AgentPresenceManageabilityException ex)
                 {
                     throw new AgentPresenceManageabilityException(ex.Message, "SetSystemDefensePolicy", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
                 }
             }

             /// <summary>
             /// No local validation; the interface value goes straight to the delegate.
             /// </summary>
             public Intel.Manageability.SystemDefense.Policy GetSystemDefensePolicy(NetworkInterface interfaceId)
             {


                 try
                 {
                     return remote.GetSystemDefensePolicy(interfaceId);
                 }
                 catch (AgentPresenceManageabilityException ex)
                 {
                     throw new AgentPresenceManageabilityException(ex.Message, "GetSystemDefensePolicy", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
                 }
             }
             /// <summary>
             /// Like GetSystemDefensePolicy, no input checks are made before delegating.
             /// </summary>
             public void RemoveSystemDefensePolicy(NetworkInterface interfaceId)
             {
               
                 try
                 {
                     remote.RemoveSystemDefensePolicy(interfaceId);
                 }
                 catch (AgentPresenceManageabilityException e)
                 {
                     throw new AgentPresenceManageabilityException(e.Message, "RemoveSystemDefensePolicy", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
                 }
             }

             /// <summary>
             /// The action value is passed through without local checks.
             /// </summary>
             public void SetExpirationAction(WatchDogExpirationAction watchDogExpirationAction)
             {
                 try
                 {
                     remote.SetExpirationAction(watchDogExpirationAction);

                 }
                 catch (AgentPresenceManageabilityException e)
                 {
                     throw new AgentPresenceManageabilityException(e.Message, "SetExpirationAction", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS, e.InnerException);
                 }
             }

             public WatchDogExpirationAction GetExpirationAction()
             {
                 try
                 {
                     return remote.GetExpirationAction();
                 }
                 catch (AgentPresenceManageabilityException ex)
                 {
                     throw new AgentPresenceManageabilityException(ex.Message, "GetExpirationAction", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
                 }
             }

             /// <summary>
             /// Unlike DeleteAgent and GetAgent, applicationName is passed on without the null,
             /// empty or 16-character checks.
             /// </summary>
             public void ApplyActionOnWatchDog(String applicationName, Boolean actionEnabled)
             {
                 try
                 {
                     remote.ApplyActionOnWatchDog(applicationName, actionEnabled);
                 }
                 catch (AgentPresenceManageabilityException ex)
                 {
                     throw new AgentPresenceManageabilityException(ex.Message, "ApplyActionOnWatchDog", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
                 }
             }
             #endregion

             #region Private methods
             /// <summary>
             /// Compares every pair of actions, each action with itself included, which never
             /// conflicts. Two actions with the same OldState and NewState must agree on
             /// ActionSystemDefense. For example, two entries for the same transition, one with
             /// defense on and one off, cause a throw, while exact duplicates pass. An empty list
             /// passes, and Actions must be non-null for the loops to run.
             /// </summary>
             private static void ValidateActions(Agent newAgent)
             {
                 foreach (var action1 in newAgent.Actions)
                 {
                     foreach (var action2 in newAgent.Actions)
                     {
                         if (action1.NewState == action2.NewState && action1.OldState == action2.OldState && action1.ActionSystemDefense != action2.ActionSystemDefense)
                         {
                             throw new ManageabilityIllegalInputException("Cannot insert Agent that has a conflictive actions");
                         }
                     }
                 }
             }

             #endregion

             #region IDisposeable members

             protected virtual void Dispose(bool disposing)
             {
                 if (!_disposed)
                 {
                 }
             }

             public void Dispose()
             {
                 Dispose(true);
                 GC.SuppressFinalize(this);
             }

             #endregion
         }
}
