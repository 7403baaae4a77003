/*
 * Implements storage administration over WS-Management by sending each request to
 * AMT_ThirdPartyDataStorageAdministrationService through the shared StorageWSMAN.Invoke. The two
 * queries parse the method output and wrap any parse error as GeneralError under the WS-Management
 * method name. The two add methods read no output and treat a non-null result as success.
 */
using System;
using System.Collections.Generic;

using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Impl;

namespace Intel.Manageability.Storage.Admin
{
    /// <summary>
    /// WS-Management calls to AMT_ThirdPartyDataStorageAdministrationService. A non-zero
    /// ReturnValue is thrown as StorageManagabilityException with the mapped failure and the
    /// PT_STATUS, except PT_STATUS_DUPLICATE from the add methods, which returns false.
    /// </summary>
    internal class StorageAdminWSMAN : CimFrameworkBase, IStorageAdminInternal
    {
        /// <summary>
        /// Selects the administration service instance by its Name value; every call in this class
        /// targets that instance.
        /// </summary>
        private const string STORAGE_ADMIN_SERVICE = "SELECT * FROM AMT_ThirdPartyDataStorageAdministrationService WHERE Name='Intel(r) AMT Third Party Data Storage Administration Service'";

        private AMTInstanceManager amt;
        private string machineAddress;

        public StorageAdminWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.amt = amtInstanceManager;
            this.Client = amt.WsManClient;
            this.Connection = amt.WsManConnection;
            // This host is the origin of every exception raised here.
            this.machineAddress = amtInstanceManager.ConnectionInfoEX.Host;
        }

        public List<string> GetEnterprises()
        {
            // Queries do not allow duplicates, so any non-zero ReturnValue throws before the
            // output is read.
            IManagedInstance output = Invoke("GetEnterprises", null, false);
            try
            {
                // An absent output means no enterprise; one name comes as a single value.
                List<string> enterprises = new List<string>();
                IWsmanItem item = output.GetProperty("EnterpriseNames");
                if (item.IsArray)
                {
                    foreach (IWsmanItem name in item)
                    {
                        enterprises.Add(name.ToString());
                    }
                }
                else if (!item.IsNull)
                {
                    enterprises.Add(item.ToString());
                }
                return enterprises;
            }
            catch (Exception ex)
            {
                // Only parsing is wrapped here; a failed call already arrives from Invoke as a
                // StorageManagabilityException.
                throw ParseFailure("GetEnterprises", ex);
            }
        }

        public StorageStatistics GetStatistics()
        {
            IManagedInstance output = Invoke("GetStorageStatistics", null, false);
            try
            {
                StorageStatistics statistics = new StorageStatistics();
                // Both values must be decimal uint text. For example, "65536" parses, while a
                // negative value or one above 4294967295 throws and becomes GeneralError.
                statistics.BytesCapacity = uint.Parse(output.GetProperty("BytesCapacity").ToString());
                statistics.BytesInUse = uint.Parse(output.GetProperty("BytesInUse").ToString());
                return statistics;
            }
            catch (Exception ex)
            {
                throw ParseFailure("GetStorageStatistics", ex);
            }
        }

        public bool AddEnterprise(string enterpriseName)
        {
            // Invoke returns null only for PT_STATUS_DUPLICATE, so a non-null output means the
            // enterprise was added and null means it already existed.
            return Invoke("AddEnterprise", input => input.SetProperty("EnterpriseName", enterpriseName), true) != null;
        }

        public bool AddPartnerApplication(string vendorName, string applicationName, uint totalAllocationSize)
        {
            return Invoke("AddPartnerApplication", input =>
            {
                input.SetProperty("VendorName", vendorName);
                input.SetProperty("ApplicationName", applicationName);
                // The size is sent as decimal text, so 4096 goes as "4096".
                input.SetProperty("AllocationSize", totalAllocationSize.ToString());
            }, true) != null;
        }

        /// <summary>
        /// Invokes one method of the storage administration service and returns its output, or
        /// null for PT_STATUS_DUPLICATE when duplicateAllowed is set.
        /// </summary>
        private IManagedInstance Invoke(string methodName, Action<IManagedInstance> setInput, bool duplicateAllowed)
        {
            // The admin service selector is passed in place of the storage one; the rest of the
            // call and status logic is shared.
            return StorageWSMAN.Invoke(this.Connection, STORAGE_ADMIN_SERVICE, machineAddress, methodName, setInput, duplicateAllowed);
        }

        private StorageManagabilityException ParseFailure(string methodName, Exception ex)
        {
            // The message names the method and the cause, the tip is empty, and the caught
            // exception becomes the inner exception.
            return new StorageManagabilityException("Error: failed to read the output of " + methodName + ", " + ex.Message, methodName, machineAddress, StorageFailure.GeneralError, string.Empty, ex);
        }
    }
}
