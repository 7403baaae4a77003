using System;
using System.Collections.Generic;
using HLAPI.Interface;
using Intel.Manageability;
using Intel.Manageability.Impl;

namespace HLAPI.GeneralInfo
{
    /// <summary>
    /// Implements IGeneralInfo over GeneralInfoWSMAN, and gives the instance the feature list of
    /// the device's version and SKU.
    /// </summary>
    internal class GeneralInfoManager : BaseImpl, IGeneralInfo, IDisposable
    {
        private IGeneralInfoInternal generalInfoInternal;

        internal GeneralInfoManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            generalInfoInternal = new GeneralInfoWSMAN(AMTInstance);
        }

        public string GetFQDN(FQDN fqdn)
        {
            return generalInfoInternal.GetFQDN(fqdn);
        }

        internal uint GetBuildNumber()
        {
            return generalInfoInternal.GetBuildNumber();
        }

        internal SKU GetSKUVersion()
        {
            return generalInfoInternal.GetSKUVersion();
        }

        internal ProvisioningMode GetProvisionMode()
        {
            return generalInfoInternal.GetProvisionMode();
        }

        /// <summary>
        /// The features that the SKU feature table lists for the device's version and SKU.
        /// </summary>
        internal List<AMTFeatures> GetSupportedFeatures()
        {
            return ParseSupportedFeatures.GetSupportedFeatures(AMTInstance.MajorVersion, AMTInstance.MinorVersion, AMTInstance.RevisionVersion, GetSKUVersion());
        }

        public void Dispose()
        {
        }
    }
}
