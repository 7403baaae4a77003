/*
 * Exposes storage administration by forwarding each public member to a StorageAdminWSMAN built
 * from this object's AMTInstance. Each member catches StorageManagabilityException and throws a
 * copy whose source is the public member name, so callers see names such as Enterprises or
 * AddEnterprise rather than the WS-Management method name.
 */
using Intel.Manageability.Impl;
using System;
using System.Collections.Generic;

namespace Intel.Manageability.Storage.Admin
{
    /// <summary>
    /// Public entry point for storage administration. Every failure is rethrown with the public
    /// member name as its source, keeping the failure and the PT_STATUS.
    /// </summary>
    internal class StorageAdminManager : BaseImpl, IStorageAdmin, IDisposable
    {
        private IStorageAdminInternal storageAdminInternal;
        private bool _disposed;

        internal StorageAdminManager(AMTInstanceManager amtInstanceManager) :
            base(amtInstanceManager)
        {
            // Built once in the constructor; every member uses this instance and none replaces it.
            storageAdminInternal = new StorageAdminWSMAN(this.AMTInstance);
        }

        public List<string> Enterprises
        {
            get
            {
                try
                {
                    return storageAdminInternal.GetEnterprises();
                }
                catch (StorageManagabilityException ex)
                {
                    throw Rethrow(ex, "Enterprises");
                }
            }
        }

        public StorageStatistics Statistics
        {
            get
            {
                try
                {
                    return storageAdminInternal.GetStatistics();
                }
                catch (StorageManagabilityException ex)
                {
                    throw Rethrow(ex, "Statistics");
                }
            }
        }

        public void AddEnterprise(string enterpriseName, out bool isAdded)
        {
            try
            {
                // isAdded is false only when the device reports a duplicate enterprise; every
                // other failure throws.
                isAdded = storageAdminInternal.AddEnterprise(enterpriseName);
            }
            catch (StorageManagabilityException ex)
            {
                throw Rethrow(ex, "AddEnterprise");
            }
        }

        public void AddPartnerApplication(string vendorName, string applicationName, uint totalAllocationSize, out bool isAdded)
        {
            try
            {
                isAdded = storageAdminInternal.AddPartnerApplication(vendorName, applicationName, totalAllocationSize);
            }
            catch (StorageManagabilityException ex)
            {
                throw Rethrow(ex, "AddPartnerApplication");
            }
        }

        /// <summary>
        /// Returns the copy instead of throwing it, so each catch can write throw Rethrow(...). The
        /// copy carries ex.InnerException as its inner exception and gets a new stack trace that
        /// starts in the member.
        /// </summary>
        private static StorageManagabilityException Rethrow(StorageManagabilityException ex, string source)
        {
            return new StorageManagabilityException(ex.Message, source, ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
        }

        /// <summary>
        /// Holds no resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return at once. Disposal only sets the flag, and no member reads it.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
