using System;
using System.Collections.Generic;

namespace Intel.Manageability.Storage.Admin
{
    /// <summary>
    /// Device side of the storage administration. Every method throws
    /// StorageManagabilityException on failure.
    /// </summary>
    internal interface IStorageAdminInternal
    {
        List<string> GetEnterprises();

        StorageStatistics GetStatistics();

        /// <summary>
        /// Returns false when the enterprise already exists.
        /// </summary>
        bool AddEnterprise(string enterpriseName);

        /// <summary>
        /// Returns false when the vendor and application pair already exists.
        /// </summary>
        bool AddPartnerApplication(string vendorName, string applicationName, uint totalAllocationSize);
    }
}
