using System;
using System.Collections.Generic;

namespace Intel.Manageability.Storage.Admin
{
    /// <summary>
    /// Administration of the third-party data storage: enterprises, partner applications and
    /// usage statistics.
    /// </summary>
    public interface IStorageAdmin
    {
        /// <summary>
        /// Names of the enterprises known to the storage.
        /// </summary>
        List<string> Enterprises { get; }

        /// <summary>
        /// Total capacity and bytes in use.
        /// </summary>
        StorageStatistics Statistics { get; }

        /// <summary>
        /// Adds an enterprise; isAdded is false when it already exists.
        /// </summary>
        void AddEnterprise(string enterpriseName, out bool isAdded);

        /// <summary>
        /// Adds a partner application with its allocation size; isAdded is false when the
        /// vendor and application pair already exists.
        /// </summary>
        void AddPartnerApplication(string vendorName, string applicationName, uint totalAllocationSize, out bool isAdded);
    }
}
