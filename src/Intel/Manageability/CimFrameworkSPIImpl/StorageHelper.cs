/*
 * Shared helpers for the third-party data storage code. They turn AMT application and
 * permission-group handles into IApplicationInfo and BlockPermissionsImpl objects, and they check
 * string arguments against the length limits defined here. MakePermGroup calls MakeAppFromHandle
 * for each ordinary member handle, so both depend on the same storage service and session handle.
 * Any status other than the accepted ones ends in a ManageabilityException.
 */
using System;

using Intel.Manageability.Cim.Typed;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Storage;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    internal static class StorageHelper
    {
        //
        // Max string lengths 
        //
        public const uint MAX_ENTERPRISE_NAME = 64;
        public const uint MAX_VENDOR_NAME = 64;
        public const uint MAX_APPLICATION_NAME = 64;
        public const uint MAX_PERMISSION_NAME = 16;
        public const uint MAX_BLOCK_NAME = 32;
        // The limit RegisterApplication and the application info apply to the enterprise,
        // vendor and application names, the same as MAX_ENTERPRISE_NAME.
        public const uint MTU_MAX_CHARS_MINUS_NULL = 64;

        /// <summary>
        /// Reserved member handles that stand for filter-match rules rather than for a real
        /// application; MakePermGroup checks for them before resolving a handle.
        /// </summary>
        private const uint FilterAppMatchHandle = 0xFFFFFFF0;
        private const uint FilterAppAndEnterpriseMatchHandle = 0xFFFFFFF1;

        /// <summary>
        /// Three statuses count as success, so applications that are unregistered or already
        /// removed still produce an entry; every other status throws. Empty or missing vendor and
        /// application names are replaced with fixed UNKNOWN labels.
        /// </summary>
        public static IApplicationInfo MakeAppFromHandle(uint appHandle,
            AMT_ThirdPartyDataStorageService dataStorageService, string sessionHandle)
        {
            string appName, vendorName;
            PT_STATUS status = (PT_STATUS)dataStorageService.GetApplicationAttributes(sessionHandle, appHandle,
                                                                     out vendorName, out appName);
            switch (status)
            {
                case (PT_STATUS.PT_STATUS_SUCCESS):             // application is registered, or there are unregistered permissions for it
                case (PT_STATUS.PT_STATUS_APPLICATION_NOT_REGISTERED): // no unregistered permissions for that app

                // the PAPI can remove the data, while a BLOCK-PERMISSION still refer to that data handle
                case (PT_STATUS.PT_STATUS_APPLICATION_DOES_NOT_EXIST):
                    Guid enterpriseId = new Guid("00000000-0000-0000-0000-000000000000");
                    if (string.IsNullOrEmpty(vendorName))
                    {
                        vendorName = "UNKNOWN-VENDOR";
                    }
                    if (string.IsNullOrEmpty(appName))
                    {
                        appName = "UNKNOWN-APPLICATION";
                    }
                    ApplicationInfoImpl ai = new ApplicationInfoImpl("", vendorName, appName, enterpriseId, appHandle, true);
                    return ai;
            }
            throw new ManageabilityException("GetApplicationAttributes failed: " + StatusCodes.ToString(status));
        }

        /// <summary>
        /// Creates the group object, then fills it with the member handles read from the device.
        /// The two reserved handles become filter-match members, and every other handle is resolved
        /// to an application through MakeAppFromHandle. A failed member read throws, while a null
        /// or empty member list leaves the group empty.
        /// </summary>
        public static BlockPermissionsImpl MakePermGroup(string name, PermissionEnum perm,
            uint groupHandle, bool amOwner, string sessionHandle, AMT_ThirdPartyDataStorageService dataStorageService, uint blockHandle)
        {
            BlockPermissionsImpl curGrp = new BlockPermissionsImpl(name, perm,
                sessionHandle, dataStorageService, blockHandle, groupHandle, amOwner);

            uint[] groupMembers = null;
            PT_STATUS status = (PT_STATUS)dataStorageService.GetPermissionsGroupMembers(sessionHandle, blockHandle, groupHandle, out groupMembers);
            if (status != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("GetPermissionsGroupMembers failed: " + StatusCodes.ToString(status));
            }
            if (groupMembers != null && groupMembers.Length > 0)
            {
                for (int index = 0; index < groupMembers.Length; index++)
                {
                    PermissionGroupMember mbr;
                    if (groupMembers[index] == FilterAppMatchHandle)
                    {
                        mbr = new PermissionGroupMember(PermissionGroupMemberType.FilterMatchesApplication, null);
                        curGrp.AddNewMember(mbr, false);
                        continue;
                    }
                    else if (groupMembers[index] == FilterAppAndEnterpriseMatchHandle)
                    {
                        mbr = new PermissionGroupMember(PermissionGroupMemberType.FilterMatchesVendorAndEnterprise, null);
                        curGrp.AddNewMember(mbr, false);
                        continue;
                    }

                    IApplicationInfo newApp = MakeAppFromHandle(groupMembers[index], dataStorageService, sessionHandle);
                    if (newApp != null)
                    {
                        mbr = new PermissionGroupMember(PermissionGroupMemberType.Application, newApp);
                        curGrp.AddNewMember(mbr, false);
                    }
                }
            }
            return curGrp;
        }


        public enum CheckString
        {
            EmptyAllowed = 0,
            EmptyNotAllowed = 1,
        }

        /// <summary>
        /// Checks run in the order null, length, empty. With maxSize 64, a 65-character value
        /// throws the too-long error, and "" is rejected only when EmptyNotAllowed is passed.
        /// </summary>
        public static void CheckStringValue(string varName, string varValue, StorageHelper.CheckString how, uint maxSize)
        {
            if (varValue == null)
            {
                throw new ManageabilityException("Parameter name " + varName + " is null.");
            }
            if (varValue.Length > maxSize)
            {
                throw new ManageabilityException("Parameter value " + varValue + " is too long.");
            }
            if (how == CheckString.EmptyNotAllowed && varValue == "")
            {
                throw new ManageabilityException("Parameter name " + varName + " is empty.");
            }
        }
    }
}
