using System;

namespace Intel.Manageability.Storage
{
    /// <summary>
    /// Kinds of failure that a storage operation reports in StorageManagabilityException.
    /// </summary>
    public enum StorageFailure
    {
        GeneralError,
        NotSupported,
        InvalidParameter,
        InvalidHandle,
        InvalidName,
        MaxLimitReached,
        InvalidByteCount,
        InvalidByteOffset,
        ApplicationDoesNotExist,
        NotEnoughStorage,
        BlockNotExist,
        InvalidOwner,
        GroupDoesNotExist,
        BlockLockedByOther,
        InvalidRegistrationData,
        InvalidMemberCount,
        InvalidGroupPermissions,
        FlashWriteLimitExceeded,
        UnregisteredApplication,
        FileDoesNotExist,
        InvalidFileName,
        MaxFilesLimitReached
    }

    /// <summary>
    /// Kind of a permissions group member: an application, or one of the two name filters.
    /// </summary>
    public enum PermissionGroupMemberType
    {
        Application = 0,
        FilterMatchesApplication = 1,
        FilterMatchesVendorAndEnterprise = 2,
        /// <summary>
        /// Same value as FilterMatchesApplication: the writers send it as the application name
        /// filter (0xFFFFFFF0), which the readers turn back into FilterMatchesApplication.
        /// </summary>
        Application_Name_Filter = FilterMatchesApplication
    }

    /// <summary>
    /// Access that a permissions group grants on a block. The value crosses the wire as uint.
    /// </summary>
    public enum PermissionEnum : uint
    {
        Read = 1,
        ReadWrite = 2
    }
}
