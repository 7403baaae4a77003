namespace Intel.Manageability
{
    /// <summary>
    /// Selects which network name IGeneralInfo.GetFQDN returns.
    /// </summary>
    public enum FQDN
    {
        /// <summary>The firmware's name, HostName[.DomainName].</summary>
        Amt,
        /// <summary>The host operating system's name as the firmware stores it.</summary>
        Host,
        /// <summary>Another spelling of Amt, the same value.</summary>
        AMT = Amt,
    }
}
