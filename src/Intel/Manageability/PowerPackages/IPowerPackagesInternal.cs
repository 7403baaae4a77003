namespace Intel.Manageability.PowerPackages
{
    /// <summary>
    /// Device side of the power package feature. Packages travel as the firmware's scheme GUID
    /// strings.
    /// </summary>
    internal interface IPowerPackagesInternal
    {
        string GetPowerPackage();
        void SetPowerPackage(string powerPackageGuid);
        uint GetInactivityTimeout();
        void SetInactivityTimeout(uint InactivityTimeout);
        string ConvertFromEnumValueToString(SupportedSetPowerPackage powerPackage);
    }
}
