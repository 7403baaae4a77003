using System.Collections.Generic;
using System.Security;
using Intel.Manageability.KVM;

namespace HLAPI.Implementation.InternalSPI.Realms
{
    /// <summary>
    /// The device calls behind KVMSetupManager: one method for each KVM setting or state.
    /// </summary>
    internal interface IKVMSetupInternal
    {
        /// <summary>
        /// Starts or stops the KVM interface.
        /// </summary>
        void SetInterfaceState(bool enable);

        /// <summary>
        /// Whether the KVM interface is enabled.
        /// </summary>
        bool GetInterfaceState();

        /// <summary>
        /// Whether a KVM session is active.
        /// </summary>
        KVMSessionState GetSessionState();

        /// <summary>
        /// Sets the state of the default and redirection ports.
        /// </summary>
        void SetKVMPorts(KVMPortsState state);

        /// <summary>
        /// Sets which screen a KVM session shows by default.
        /// </summary>
        void ChangeDefaultMonitor(VisibleScreen screen);

        /// <summary>
        /// Stores the RFB password; the caller validates its format.
        /// </summary>
        void ChangeRFBPassword(SecureString password);

        /// <summary>
        /// Lists the active monitors.
        /// </summary>
        List<VisibleScreen> GetAvailableMonitors();

        /// <summary>
        /// Blanks or restores the screen.
        /// </summary>
        void SetBlankingScreenState(bool state, int consecutiveRebootsNum);

        /// <summary>
        /// Whether the screen is blanked.
        /// </summary>
        BlankingScreenState GetBlankingScreenState();

        /// <summary>
        /// Enables or disables screen blanking.
        /// </summary>
        void SetBlankingScreenEnablingState(bool enable);

        /// <summary>
        /// Whether screen blanking is enabled.
        /// </summary>
        bool GetBlankingScreenEnablingState();

        /// <summary>
        /// Fills a new capabilities object from the current settings.
        /// </summary>
        void GetCapabilities(out KVMCapabilities capabilitiesOUT);

        /// <summary>
        /// Enables or disables the opt-in policy.
        /// </summary>
        void ChangeOptInPolicy(bool enable);

        /// <summary>
        /// Sets the user consent timeout in seconds.
        /// </summary>
        void ChangeOptInTimeout(ushort timeout);

        /// <summary>
        /// Sets the KVM session timeout.
        /// </summary>
        void ChangeSessionTimeout(ushort timeout);
    }
}
