namespace HLAPI.GeneralInfo
{
    /// <summary>
    /// The firmware SKU. The names are the element names of the SKU feature table.
    /// </summary>
    public enum SKU
    {
        AMT,
        STD_MNG,
        L3_MNG,
        SMB,
    }

    /// <summary>
    /// The provisioning mode the device reports.
    /// </summary>
    public enum ProvisioningMode
    {
        None = 0,
        AdminControlMode = 1,
        SmallBusiness = 2,
        ClientControlMode = 4,
    }
}
