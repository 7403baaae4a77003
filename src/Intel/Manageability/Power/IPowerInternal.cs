namespace Intel.Manageability.Power
{
    /// <summary>
    /// Device side of the power feature. Every method throws PowerManagabilityException on
    /// failure.
    /// </summary>
    internal interface IPowerInternal
    {
        void GetSystemPowerState(out PowerState state);
        void GetOSPowerState(out OSPowerState state);
        void GetPowerSavingState(out PowerSavingState state);
        void ApplyPowerTransition(PowerTransition transition);
    }
}
