/*
 * Exposes the RemoteAccessWSMAN backend through IRemoteAccess. Each public method forwards to the
 * backend. When the backend throws RemoteAccessManageabiltyException, the method throws a new one
 * that keeps its message, machine, failure and tip and holds the caught one as inner exception.
 * Both CreateTrigger overloads add a second backend call that writes the permission of a user
 * initiated trigger. SetUserPermissions and that step share SetPermissions, which also turns other
 * exception types into RemoteAccessManageabiltyException. In the remaining methods, exceptions of
 * other types pass through unchanged.
 */
using System;
using System.Collections.Generic;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;

namespace Intel.Manageability.RemoteAccess
{
    /// <summary>
    /// Public entry point for remote access over RemoteAccessWSMAN. Every failure is rethrown
    /// with the public method name as its source.
    /// </summary>
    internal class RemoteAccessManager : BaseImpl, IRemoteAccess, IDisposable
    {
        /// <summary>
        /// Built once in the constructor from the base class's AMTInstance and never replaced, so
        /// every method here calls the same backend object.
        /// </summary>
        private IRemoteAccessInternal remoteAccessInternal;
        private bool _disposed;

        internal RemoteAccessManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            remoteAccessInternal = new RemoteAccessWSMAN(AMTInstance);
        }

        public void CreateTrigger(Trigger trigger, MPSList mpsList)
        {
            try
            {
                // The trigger is created before its permission is written, so if
                // SetPermissionOfUserInitiatedTrigger throws, the trigger already exists on the
                // device.
                remoteAccessInternal.CreateTrigger(trigger, mpsList);
                SetPermissionOfUserInitiatedTrigger(trigger);
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                // A failure from SetPermissions arrives here with source SetUserPermissions and
                // leaves with source CreateTrigger; the earlier exception stays reachable as inner
                // exception.
                throw new RemoteAccessManageabiltyException(ex.Message, "CreateTrigger", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        public void CreateTrigger(Trigger trigger, MPS? primaryMPS, MPS? secondaryMPS)
        {
            try
            {
                // The nullable MPS values are passed on as given; the backend decides what a null
                // means.
                remoteAccessInternal.CreateTrigger(trigger, primaryMPS, secondaryMPS);
                SetPermissionOfUserInitiatedTrigger(trigger);
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                throw new RemoteAccessManageabiltyException(ex.Message, "CreateTrigger", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        public void RemoveTrigger(TriggerType triggerType)
        {
            try
            {
                remoteAccessInternal.RemoveTrigger(triggerType);
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                throw new RemoteAccessManageabiltyException(ex.Message, "RemoveTrigger", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        public void SetUserPermissions(UserInitiatedPermission permissions)
        {
            try
            {
                // Goes through SetPermissions rather than the backend directly, so transport
                // errors also reach the catch below as RemoteAccessManageabiltyException.
                SetPermissions(permissions);
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                throw new RemoteAccessManageabiltyException(ex.Message, "SetUserPermissions", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        public void UpdateMPS(MPS newMPSDetails)
        {
            try
            {
                remoteAccessInternal.UpdateMPS(newMPSDetails);
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                throw new RemoteAccessManageabiltyException(ex.Message, "UpdateMPS", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        public List<MPS> GetAllMPSsDetails()
        {
            try
            {
                return remoteAccessInternal.GetAllMPSsDetails();
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                throw new RemoteAccessManageabiltyException(ex.Message, "GetAllMPSsDetails", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        public List<Trigger> GetAllTriggersDetails()
        {
            try
            {
                return remoteAccessInternal.GetAllTriggersDetails();
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                throw new RemoteAccessManageabiltyException(ex.Message, "GetAllTriggersDetails", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        public MPS GetMPSDetails(string mpsAddress)
        {
            try
            {
                // The public name maps to the backend's GetSelectedMPSDetails; the MPS is returned
                // as the backend gives it.
                return remoteAccessInternal.GetSelectedMPSDetails(mpsAddress);
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                throw new RemoteAccessManageabiltyException(ex.Message, "GetMPSDetails", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        public Trigger GetTriggerDetails(TriggerType triggerType)
        {
            try
            {
                // Maps to the backend's GetTriggerDetalis; a null result for a missing trigger is
                // returned unchanged.
                return remoteAccessInternal.GetTriggerDetalis(triggerType);
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                throw new RemoteAccessManageabiltyException(ex.Message, "GetTriggerDetails", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        public void CloseRemoteAccessConnection()
        {
            try
            {
                remoteAccessInternal.CloseRemoteAccessConnection();
            }
            catch (RemoteAccessManageabiltyException ex)
            {
                throw new RemoteAccessManageabiltyException(ex.Message, "CloseRemoteAccessConnection", ex.MachineOrigin, ex.Failure, ex.Tip, ex);
            }
        }

        /// <summary>
        /// Creating a trigger does not write the permission of a user initiated trigger, and
        /// reading the trigger back takes it from the service's EnabledState, so it is set here.
        /// </summary>
        private void SetPermissionOfUserInitiatedTrigger(Trigger trigger)
        {
            // The as cast gives null for alert and periodic triggers, so only a
            // UserInitiatedTrigger leads to a second backend call.
            UserInitiatedTrigger userInitiatedTrigger = trigger as UserInitiatedTrigger;
            if (userInitiatedTrigger != null)
            {
                SetPermissions(userInitiatedTrigger.Permission);
            }
        }

        /// <summary>
        /// The backend reports a refused request as RemoteAccessManageabiltyException but lets
        /// transport errors through; those are wrapped as GeneralError here.
        /// </summary>
        private void SetPermissions(UserInitiatedPermission permissions)
        {
            try
            {
                remoteAccessInternal.SetUserPermissions(permissions);
            }
            catch (RemoteAccessManageabiltyException)
            {
                // Rethrown as is so the refused request keeps its own failure and tip instead of
                // becoming GeneralError.
                throw;
            }
            catch (Exception ex)
            {
                // The source is always SetUserPermissions, even when the call came from
                // CreateTrigger; the outer catch there replaces it. MachineAddress comes from the
                // base class, because the backend supplied no exception to copy it from.
                throw new RemoteAccessManageabiltyException("Failed to set the user permissions", "SetUserPermissions", MachineAddress, RemoteAccessFailures.GeneralError, string.Empty, ex);
            }
        }

        /// <summary>
        /// Holds no resources; a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }

        public void Dispose()
        {
            // Calls Dispose(true), so a subclass that overrides Dispose(bool) runs its own cleanup
            // on this path before finalization is suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
