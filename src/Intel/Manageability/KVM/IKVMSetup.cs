using System;
using System.Collections.Generic;
using System.Security;

namespace Intel.Manageability.KVM
{
    /// <summary>
    /// KVM setup of a device: interface and session state, ports, RFB password, timeouts,
    /// monitors and screen blanking.
    /// </summary>
    public interface IKVMSetup
    {
        /// <summary>
        /// Opens or closes the default and redirection ports.
        /// </summary>
        void SetPortsState(KVMPortsState state);

        /// <summary>
        /// Sets the RFB password: 8 characters with a capital letter, a small letter, a digit and
        /// a special character.
        /// </summary>
        void SetRFBPassword(SecureString password);

        /// <summary>
        /// Sets the user consent timeout, 10 to 4095 seconds.
        /// </summary>
        void SetOptInTimeout(ushort timeout);

        /// <summary>
        /// Sets the session timeout, 0 to 255.
        /// </summary>
        void SetSessionTimeout(ushort timeout);

        /// <summary>
        /// Sets the monitor a session shows by default.
        /// </summary>
        void SetDefaultMonitor(VisibleScreen screen);

        /// <summary>
        /// Enables or disables the opt-in policy.
        /// </summary>
        void SetOptInPolicy(Boolean enable);

        /// <summary>
        /// Reads the current KVM settings.
        /// </summary>
        KVMCapabilities GetCapabilities();

        /// <summary>
        /// Lists the active monitors (firmware 8.0 and later).
        /// </summary>
        List<VisibleScreen> GetAvailableMonitors();

        /// <summary>
        /// Enables or disables screen blanking (firmware 10.0 and later).
        /// </summary>
        void SetBlankingScreenEnablingState(bool enable);

        /// <summary>
        /// Whether screen blanking is enabled (firmware 10.0 and later).
        /// </summary>
        bool GetBlankingScreenEnablingState();

        /// <summary>
        /// Whether the KVM interface is enabled.
        /// </summary>
        Boolean GetInterfaceState();

        /// <summary>
        /// Enables or disables the KVM interface.
        /// </summary>
        void SetInterfaceState(Boolean enabled);

        /// <summary>
        /// Whether a KVM session is running.
        /// </summary>
        KVMSessionState GetCurrentSessionState();

        /// <summary>
        /// Blanks or restores the screen (firmware 10.0 and later).
        /// </summary>
        void SetBlankingScreenState(bool state, int consecutiveRebootsNum);

        /// <summary>
        /// Whether the screen is blanked (firmware 10.0 and later).
        /// </summary>
        BlankingScreenState GetBlankingScreenState();
    }

    /// <summary>
    /// Marks the KVM administration interface.
    /// </summary>
    public interface IKVMAdmin
    {
    }
}
