using System;
using System.Runtime.InteropServices;

using Intel.Manageability.ErrorCodes;

namespace Intel.Manageability.Storage
{
    /// @cond INTERNAL 
    /// @brief This class holds helper functions or enumerators used only inside Storage implementation
    [Obsolete("StorageHelper class has been deprecated.")]
    internal static class StorageHelper
    {
        /// constants used to check string lengths
        public const uint MAX_ENTERPRISE_NAME = 64;
        /// <summary>
        /// Limits are in characters and are compared against string.Length in CheckStringValue.
        /// </summary>
        public const uint MAX_VENDOR_NAME = 64;
        public const uint MAX_APPLICATION_NAME = 64; 
        public const uint MAX_PERMISSION_NAME = 16;
        public const uint MAX_BLOCK_NAME = 32;
        public const uint MAX_SESSION_HANDLE = 32;

        /// @brief This function calls internal interface in order to retrieve information about application that has specific handle in particular session
        /// @param[in] storageInternal - Pointer to interface. Must be initialized.
        /// @param[in] appHandle - handle of registered application, retrieved from GetRegisteredApplications or StorageBlock.GetControlledBy
        /// @param[in] sessionHandle - Session Handle, previously retrieved from GetSession()
        /// @return IApplicationInfo Object. 
        public static IApplicationInfo MakeAppFromHandle(IStorageInternal storageInternal, uint appHandle, string sessionHandle)
        {
            string app, vendor;
            // The Guid is always all-zero; the firmware lookup gives only vendor and application
            // names, and the enterprise name is passed as empty.
            Guid id = new Guid("00000000-0000-0000-0000-000000000000");
            try
            {
                storageInternal.GetApplicationAttributes(sessionHandle, appHandle, out vendor, out app);
            }
            catch (StorageManagabilityException e)
            {
                // The exception is rethrown with this method's name as origin while keeping the
                // message, machine, failure, tip and PT_STATUS, so callers see where the lookup
                // failed without losing the firmware status.
                throw new StorageManagabilityException(e.Message, "MakeAppFromHandle", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS);
            }
            // Empty or null names from firmware are replaced with placeholders so the returned
            // ApplicationInfo always has non-empty vendor and application names.
            if (String.IsNullOrEmpty(vendor))
                vendor = "UNKNOWN-VENDOR";
            if (String.IsNullOrEmpty(app))
                app = "UNKNOWN-APPLICATION";
            // The last argument is always true for objects built here.
            return new ApplicationInfo(String.Empty, vendor, app, id, appHandle, true);
        }

        /// @brief This function calls internal interface in order to retrieve information about permission group that has specific handle on particular block
        /// @param[in] storageInternal - Pointer to interface. Must be initialized.
        /// @param[in] name - group name
        /// @param[in] perm - permission left on group
        /// @param[in] groupHandle - Group Handle
        /// @param[in] amOwner - true if current application is owner of group
        /// @param[in] sessionHandle - Session Handle, previously retrieved from GetSession()
        /// @param[in] blockHandle - Block Handle, previously retrieved from GetBlocks() or GetBlock()
        /// @return BlockPermissions Object. 
        public static BlockPermissions MakePermGroup(IStorageInternal storageInternal, string name, PermissionEnum perm, uint groupHandle, bool amOwner, String sessionHandle, uint blockHandle)
        {
            BlockPermissions grp = new BlockPermissions(name, perm, sessionHandle, storageInternal, blockHandle, groupHandle, amOwner);
            uint[] apps = null;
            try
            {
                storageInternal.GetPermissionsGroupMembers(sessionHandle, blockHandle, groupHandle, out apps);
            }
            catch (StorageManagabilityException e)
            {
                throw new StorageManagabilityException(e.Message, "MakePermGroup", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS);
            }
            // A group with no members is still returned, with only its name, permission and
            // handles set.
            if (apps == null || apps.Length == 0)
                return grp;

            // Members are added in the order firmware returns them; duplicate handles are passed
            // on to AddNewMember as they come.
            for (int i = 0; i < apps.Length; i++)
            {
                PermissionGroupMember pgm = null;
                // 0xFFFFFFF0 and 0xFFFFFFF1 are filter entries, not application handles, so they
                // must be tested before any handle lookup; passing them to MakeAppFromHandle would
                // query the firmware for an application that is not registered.
                if (apps[i] == BlockPermissions.ISVS_APPLICATION_NAME_FILTER)
                {
                    pgm = new PermissionGroupMember(PermissionGroupMemberType.FilterMatchesApplication, null);
                    // Filter members carry no application info, so null is passed.
                    grp.AddNewMember(pgm, false);
                }
                else if (apps[i] == BlockPermissions.ISVS_VENDOR_NAME_FILTER)
                {
                    pgm = new PermissionGroupMember(PermissionGroupMemberType.FilterMatchesVendorAndEnterprise, null);
                    grp.AddNewMember(pgm, false);
                }
                else
                {
                    IApplicationInfo aInfo = MakeAppFromHandle(storageInternal, apps[i], sessionHandle);
                    // MakeAppFromHandle either throws or returns a new object, so this check never
                    // skips a member; a failing lookup aborts the whole group.
                    if(aInfo != null)
                    {
                        pgm = new PermissionGroupMember(PermissionGroupMemberType.Application, aInfo);
                        grp.AddNewMember(pgm, false);
                    }
                }
            }
            return grp; 
        }
        
        /// @brief Check String Type - for empty or not empty check
        public enum CheckString
        {
            EmptyAllowed=0,
            EmptyNotAllowed=1
        }

        /// @brief this function Checks the value of the string to see if it is NULL, 
        ///  Empty or exceeds its max size, and throws if so.
        /// @param[in] varName          String description of the variable being checked.
        /// @param[in] varValue         String value.
        /// @param[in] how              Do we allow empty string?
        /// @param[in] maxSize          Max allowed len (exclusive "/0")
        public static void CheckStringValue(string varName, string varValue, CheckString how, uint maxSize)
        {
            if (varValue == null)
                throw new StorageManagabilityException("Parameter name " + varName + " is null.", "CheckStringValue", String.Empty, StorageFailure.InvalidParameter, String.Empty);
            // The length test comes before the empty test, so an over-long value is reported as
            // too long even when empty strings are not allowed. Length counts UTF-16 chars, which
            // is not a byte count.
            if (varValue.Length > maxSize)
                throw new StorageManagabilityException("Parameter value " + varValue + " is too long.", "CheckStringValue", String.Empty, StorageFailure.InvalidParameter, String.Empty);
            // varValue is already known to be non-null here, so this only rejects "" and only when
            // EmptyNotAllowed; whitespace passes.
            if (how == CheckString.EmptyNotAllowed && String.IsNullOrEmpty(varValue))
                throw new StorageManagabilityException("Parameter name " + varName + " is empty.", "CheckStringValue", String.Empty, StorageFailure.InvalidParameter, String.Empty);
        }

        /// @brief Get failure type, based on return value
        /// @param[in] returnValue - PT_STATUS
        internal static StorageFailure GetFailure(PT_STATUS returnValue)
        {
            switch (returnValue)
            {
                case PT_STATUS.PT_STATUS_INVALID_HANDLE:
                    return (StorageFailure.InvalidHandle);
                case PT_STATUS.PT_STATUS_INVALID_NAME:
                    return (StorageFailure.InvalidName);
                case PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED:
                    return (StorageFailure.MaxLimitReached);
                case PT_STATUS.PT_STATUS_INVALID_BYTE_COUNT:
                    return (StorageFailure.InvalidByteCount);
                case PT_STATUS.PT_STATUS_INVALID_PARAMETER:
                    return (StorageFailure.InvalidParameter);
                case PT_STATUS.PT_STATUS_APPLICATION_DOES_NOT_EXIST:
                    return (StorageFailure.ApplicationDoesNotExist);
                case PT_STATUS.PT_STATUS_NOT_ENOUGH_STORAGE:
                    return (StorageFailure.NotEnoughStorage);
                case PT_STATUS.PT_STATUS_BLOCK_DOES_NOT_EXIST:
                    return (StorageFailure.BlockNotExist);
                case PT_STATUS.PT_STATUS_NOT_OWNER:
                    return (StorageFailure.InvalidOwner);
                case PT_STATUS.PT_STATUS_GROUP_DOES_NOT_EXIST:
                    return (StorageFailure.GroupDoesNotExist);
                case PT_STATUS.PT_STATUS_BLOCK_LOCKED_BY_OTHER:
                    return (StorageFailure.BlockLockedByOther);
                case PT_STATUS.PT_STATUS_INVALID_BYTE_OFFSET:
                    return (StorageFailure.InvalidByteOffset);
                case PT_STATUS.PT_STATUS_INVALID_REGISTRATION_DATA:
                    return (StorageFailure.InvalidRegistrationData);
                case PT_STATUS.PT_STATUS_INVALID_MEMBER_COUNT:
                    return (StorageFailure.InvalidMemberCount);
                case PT_STATUS.PT_STATUS_INVALID_GROUP_PERMISSIONS:
                    return (StorageFailure.InvalidGroupPermissions);
                case PT_STATUS.PT_STATUS_FLASH_WRITE_LIMIT_EXCEEDED:
                    return (StorageFailure.FlashWriteLimitExceeded);
                // Any status not listed, including success codes, maps to GeneralError, so callers
                // should call this only after a failure.
                default:
                    return StorageFailure.GeneralError;
            }
        }
    }
    /// @endcond 
}
