namespace Intel.Manageability.PowerPackages
{
    /// <summary>
    /// The power package functionality of Intel AMT: in which host power states the firmware
    /// stays active, and its idle wake timeout.
    /// </summary>
    public interface IPowerPackages
    {
        /// <summary>
        /// Gets the current power package and inactivity timeout.
        /// </summary>
        LegacyPowerPackageDetails GetPowerPackage();

        /// <summary>
        /// Sets the power package and inactivity timeout. A timeout of 0 is sent as 65535.
        /// </summary>
        void SetPowerPackage(PowerPackageDetails powerPackageDetails);
    }
}
