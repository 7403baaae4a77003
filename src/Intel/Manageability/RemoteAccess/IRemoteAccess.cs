using System.Collections.Generic;

namespace Intel.Manageability.RemoteAccess
{
    /// <summary>
    /// Remote access: management presence servers (MPS) and the triggers that make Intel AMT
    /// connect to them. Every method throws RemoteAccessManageabiltyException on failure.
    /// </summary>
    public interface IRemoteAccess
    {
        /// <summary>
        /// Creates a trigger with external and/or internal MPSs, creating the MPSs that do not
        /// exist yet. A user initiated trigger also sets its permission.
        /// </summary>
        void CreateTrigger(Trigger trigger, MPSList mpsList);

        /// <summary>
        /// Creates a trigger with a primary and an optional secondary MPS. A null MPS means the
        /// address in the trigger's MPServersAddress names an existing MPS.
        /// </summary>
        void CreateTrigger(Trigger trigger, MPS? primaryMPS, MPS? secondaryMPS);

        /// <summary>
        /// Removes the trigger of the given type and the MPSs no other trigger uses.
        /// </summary>
        void RemoveTrigger(TriggerType triggerType);

        /// <summary>
        /// Sets where the user may ask for a user initiated connection.
        /// </summary>
        void SetUserPermissions(UserInitiatedPermission permissions);

        /// <summary>
        /// Replaces the details of the MPS with the same address.
        /// </summary>
        void UpdateMPS(MPS newMPSDetails);

        /// <summary>
        /// Returns all MPSs.
        /// </summary>
        List<MPS> GetAllMPSsDetails();

        /// <summary>
        /// Returns all triggers.
        /// </summary>
        List<Trigger> GetAllTriggersDetails();

        /// <summary>
        /// Returns the MPS with the given address.
        /// </summary>
        MPS GetMPSDetails(string mpsAddress);

        /// <summary>
        /// Returns the trigger of the given type, or null if there is none.
        /// </summary>
        Trigger GetTriggerDetails(TriggerType triggerType);

        /// <summary>
        /// Closes the current remote access connection.
        /// </summary>
        void CloseRemoteAccessConnection();
    }

    /// <summary>
    /// Device side of remote access. Every method throws RemoteAccessManageabiltyException on
    /// failure.
    /// </summary>
    internal interface IRemoteAccessInternal
    {
        void CreateTrigger(Trigger trigger, MPSList mpsList);
        void CreateTrigger(Trigger trigger, MPS? primaryMPS, MPS? secondaryMPS);
        void RemoveTrigger(TriggerType triggerType);
        void SetUserPermissions(UserInitiatedPermission permissions);
        void UpdateMPS(MPS newMPSDetails);
        List<MPS> GetAllMPSsDetails();
        List<Trigger> GetAllTriggersDetails();
        MPS GetSelectedMPSDetails(string mpsAddress);
        Trigger GetTriggerDetalis(TriggerType triggerType);
        void CloseRemoteAccessConnection();
    }
}
