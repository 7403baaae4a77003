namespace Intel.Manageability.Power
{
    /// <summary>
    /// The power and reset functionality of Intel AMT: the host's power state and the power
    /// transitions that can be requested for it.
    /// </summary>
    public interface IPower
    {
        /// <summary>
        /// The host's current power state, read from the device on each access.
        /// </summary>
        PowerState CurrentPowerState { get; }

        /// <summary>
        /// The host's current power state together with its power saving state.
        /// </summary>
        OSPowerState CurrentOSPowerState { get; }

        /// <summary>
        /// Requests a power transition of the host: power up, power down, reset or power cycle.
        /// </summary>
        /// <param name="transition">The transition to perform</param>
        void ApplyPowerTransition(PowerTransition transition);
    }
}
