using Intel.Manageability;

namespace HLAPI.GeneralInfo
{
    /// <summary>
    /// The device calls of the general info feature.
    /// </summary>
    internal interface IGeneralInfoInternal
    {
        string GetFQDN(FQDN fqdn);

        uint GetBuildNumber();

        SKU GetSKUVersion();

        ProvisioningMode GetProvisionMode();
    }
}
