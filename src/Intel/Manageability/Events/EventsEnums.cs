namespace Intel.Manageability.Events
{
    /// <summary>
    /// What the sender ID of a subscription is taken from.
    /// </summary>
    public enum SenderIDType
    {
        /// <summary>
        /// Not known; the sender is free text or empty.
        /// </summary>
        None,

        /// <summary>
        /// The address the client uses to reach Intel AMT.
        /// </summary>
        CurrentAddress,

        /// <summary>
        /// The FQDN of Intel AMT.
        /// </summary>
        FQDN,

        /// <summary>
        /// The UUID of the platform.
        /// </summary>
        UUID
    }

    /// <summary>
    /// How events are delivered to a WS-Eventing listener.
    /// </summary>
    public enum DeliveryMode
    {
        /// <summary>
        /// Each event is sent to the listener as it happens.
        /// </summary>
        Push
    }

    /// <summary>
    /// Where the sender ID is placed in the events sent to a WS-Eventing listener.
    /// </summary>
    public enum SenderIDPlacing
    {
        /// <summary>
        /// The sender ID is sent as a reference parameter.
        /// </summary>
        ReferenceParameter
    }

    /// <summary>
    /// The events a WS-Eventing subscription asks for. ME_Presence is 0, the default value.
    /// </summary>
    public enum FilterName
    {
        /// <summary>
        /// Periodic presence reports of Intel AMT.
        /// </summary>
        ME_Presence = 0,

        /// <summary>
        /// All events.
        /// </summary>
        All
    }

    /// <summary>
    /// Fast call for help (user initiated connection) settings. Each value is the RequestedState
    /// sent to AMT_UserInitiatedConnectionService.
    /// </summary>
    public enum FastCallForHelp : ushort
    {
        /// <summary>
        /// Disabled from BIOS and operating system.
        /// </summary>
        DisableAll = 32768,

        /// <summary>
        /// Enabled from BIOS only.
        /// </summary>
        EnableFromBiosOnly = 32769,

        /// <summary>
        /// Enabled from the operating system only.
        /// </summary>
        EnableFromOperationSystemOnly = 32770,

        /// <summary>
        /// Enabled from BIOS and operating system.
        /// </summary>
        EnableAll = 32771
    }
}
