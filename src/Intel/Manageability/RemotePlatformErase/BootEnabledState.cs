namespace Intel.Manageability.RemotePlatformErase
{
    /// <summary>
    /// States of the boot service, sent as their number in RequestedState. The two enabled
    /// states are the ones IsRPEEnabledInAMT counts as enabled.
    /// </summary>
    public enum BootEnabledState
    {
        Disabled = 32768,
        EnabledForOneRequest = 32770,
        Enabled = 32771
    }
}
