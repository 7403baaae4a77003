using System;
using Intel.Manageability.InternalSPI.Realms;
using Intel.Manageability.KVM;
namespace HLAPI.Implementation.InternalSPI.Realms
{
    /// <summary>
    /// Provides KVM realm services to the upper layer.
    /// </summary>
    internal interface IKVMRealm : IRealm
    {
        /// <summary>
        /// Get Interface State
        /// </summary>
        bool GetInterfaceState();

        /// <summary>
        /// Get Session State
        /// </summary>
        KVMSessionState GetSessionState();

        /// <summary>
        /// Change interface state
        /// </summary>
        void SetInterfaceState(bool enable);

        /// <summary>
        /// Set the state of the KVM ports
        /// </summary>
        void SetKVMPorts(KVMPortsState state);

        /// <summary>
        /// Enable or disable OptIn Policy
        /// </summary>
        void ChangeOptInPolicy(bool enable);

        /// <summary>
        /// Sets which screen a KVM session shows by default.
        /// </summary>
        void ChangeDefaultScreen(VisibleScreen screen);

        /// <summary>
        /// Stores the RFB password; the caller validates its format.
        /// </summary>
        void ChangeRFBPassword(String password);

        /// <summary>
        /// Sets the user consent timeout in seconds.
        /// </summary>
        void ChangeOptInTimeout(ushort timeout);

        /// <summary>
        /// Sets the KVM session timeout.
        /// </summary>
        void ChangeSessionTimeout(ushort timeout);

        /// <summary>
        /// Fills a new capabilities object from the current firmware settings.
        /// </summary>
        void GetCapabilities(out KVMCapabilities capabilitiesOUT);
    }
}
