namespace Intel.Manageability.Power
{
    /// <summary>
    /// The power state of the host.
    /// </summary>
    public enum PowerState
    {
        On,
        S3,
        Hibernate,
        Off,
        /// <summary>
        /// A state the device reported that maps to none of the others.
        /// </summary>
        Unexpected
    }

    /// <summary>
    /// The power saving state of the host. This version always reports Unsupported.
    /// </summary>
    public enum PowerSavingState
    {
        Unsupported
    }

    /// <summary>
    /// A power transition that can be requested for the host.
    /// </summary>
    public enum PowerTransition
    {
        PowerUp,
        PowerDown,
        Reset,
        PowerCycle
    }

    /// <summary>
    /// The host's power state and power saving state, read together.
    /// </summary>
    public struct OSPowerState
    {
        public PowerState PowerState;
        public PowerSavingState PowerSavingState;
    }

    /// <summary>
    /// The kinds of failure that PowerManagabilityException reports.
    /// </summary>
    public enum PowerFailure
    {
        GeneralError,
        /// <summary>
        /// The device does not allow the requested transition in the host's current state.
        /// </summary>
        NotAllowedInCurrentState
    }
}
