namespace Intel.Manageability.KVM
{
    /// <summary>
    /// A monitor of the device. Monitor0 to Monitor2 are written to the device as their numeric
    /// values; Unknown stands for any other value and is never sent.
    /// </summary>
    public enum VisibleScreen
    {
        /// <summary>The first monitor.</summary>
        Monitor0 = 0,
        /// <summary>The second monitor.</summary>
        Monitor1 = 1,
        /// <summary>The third monitor (firmware 8.0 and later).</summary>
        Monitor2 = 2,
        /// <summary>No monitor is known.</summary>
        Unknown = 3
    }

    /// <summary>
    /// Which KVM ports are open: the default (5900) port and the redirection port.
    /// </summary>
    public enum KVMPortsState
    {
        /// <summary>Both ports are open.</summary>
        EnableAllPorts,
        /// <summary>Only the default port is open.</summary>
        EnableDefaultPortOnly,
        /// <summary>Only the redirection port is open.</summary>
        EnableRedirectionPortOnly,
        /// <summary>Both ports are closed.</summary>
        DisableAllPorts
    }

    /// <summary>
    /// Whether a KVM session is running.
    /// </summary>
    public enum KVMSessionState
    {
        /// <summary>A session is running.</summary>
        Active,
        /// <summary>No session is running.</summary>
        Inactive
    }

    /// <summary>
    /// Whether the device screen is blanked during a KVM session.
    /// </summary>
    public enum BlankingScreenState
    {
        /// <summary>The screen shows normally.</summary>
        Normal = 0,
        /// <summary>The screen is blanked.</summary>
        Blank = 1
    }

    /// <summary>
    /// RequestedState values of CIM_KVMRedirectionSAP.RequestStateChange (DMTF values).
    /// </summary>
    internal enum RequestedState : ushort
    {
        Enabled = 2,
        Disabled = 3
    }

    /// <summary>
    /// EnabledState values of CIM_KVMRedirectionSAP (DMTF values).
    /// </summary>
    internal enum EnabledState : uint
    {
        Enable = 2,
        Disabled = 3
    }

    /// <summary>
    /// EnabledState values of IPS_ScreenConfigurationService.
    /// </summary>
    internal enum BlankingScreenEnablingState : ushort
    {
        Disabled = 0,
        Enabled = 1
    }
}
