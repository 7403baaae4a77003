namespace Intel.Manageability.TimeSynchronization
{
    /// <summary>
    /// Whether the local host may set the network time (the device's LocalTimeSyncEnabled).
    /// </summary>
    public enum SyncTimeEnabledState
    {
        DefaultTrue = 0,
        DefaultFalse = 1,
        ConfiguredTrue = 2,
    }

    /// <summary>
    /// Who set the network time (the device's TimeSource).
    /// </summary>
    public enum TimeSetter
    {
        BIOS = 0,
        Configured = 1,
    }

    /// <summary>
    /// Failure kinds of TimeSynchronizationManageabilityException.
    /// </summary>
    public enum TimeSynchronizationFailures
    {
        GeneralError,
        InvalidParameter,
        FlashWriteLimitExceeded,
        NotSupported,
    }
}
