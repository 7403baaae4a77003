using System;

namespace Intel.Manageability.Storage
{
    /// <summary>
    /// Third-party data storage of Intel AMT: registers applications that own storage blocks.
    /// </summary>
    public interface IStorage
    {
        /// <summary>
        /// Largest number of bytes moved in one read or write call.
        /// </summary>
        uint MTU { get; }

        /// <summary>
        /// Registers an application with the storage service and opens a new session.
        /// </summary>
        IStorageApplication RegisterApplication(string enterpriseName, string vendorName, string appName, Guid uuid);

        /// <summary>
        /// Creates an application object for an already open session.
        /// </summary>
        IStorageApplication RegisterApplication(string enterpriseName, string vendorName, string appName, Guid uuid, string sessionHandle);

        /// <summary>
        /// Creates an application information object, without a device call.
        /// </summary>
        IApplicationInfo CreateApplication(string enterpriseName, string vendorName, string appName, Guid uuid, uint handle, bool handleIsvalid);
    }

    /// <summary>
    /// Identity of a storage application.
    /// </summary>
    public interface IApplicationInfo
    {
        string Enterprise { get; }
        string Vendor { get; }
        string Application { get; }
        Guid UUID { get; }
        uint Handle { get; }
        bool HandleValid { get; }
    }

    /// <summary>
    /// An application registered by this session; it owns its blocks.
    /// </summary>
    public interface IStorageApplication : IApplicationInfo
    {
        IBlock CreateBlock(string blockName, uint size, bool hidden);
        void RemoveBlock(IBlock theBlock);
        IBlock[] GetBlocks();
        void Unregister();
        void RemoveApplication();
        /// <summary>
        /// The other registered applications.
        /// </summary>
        IVendorApplication[] VendorApps { get; }
        uint BytesAvailable { get; }
        string SessionHandle { get; }
    }

    /// <summary>
    /// Another application, as seen from this session.
    /// </summary>
    public interface IVendorApplication : IApplicationInfo
    {
        IAccessableBlock[] GetBlocks();
    }

    /// <summary>
    /// A storage block that this session can read and write.
    /// </summary>
    public interface IAccessableBlock
    {
        string Name { get; }
        ulong Size { get; }
        bool Hidden { get; }
        uint WriteEraseLimit { get; }
        IBlockPermissions[] PermissionGroups { get; }
        IApplicationInfo Owner { get; }
        byte[] ReadFromBlock(uint offset, uint count, out int bytesRead);
        uint WriteToBlock(uint offset, uint count, byte[] data);
        void Lock();
        void Unlock();
    }

    /// <summary>
    /// A storage block as seen by its owning application.
    /// </summary>
    public interface IBlock : IAccessableBlock
    {
        void SetName(string newName);
        void SetHidden(bool newValue);
        IBlockPermissions CreatePermissionGroup(string name, PermissionEnum perm);
        void RemovePermissionGroup(IBlockPermissions groupToRemove);
    }

    /// <summary>
    /// A permissions group of a block and its members.
    /// </summary>
    public interface IBlockPermissions
    {
        PermissionEnum Permission { get; set; }
        string Name { get; set; }
        PermissionGroupMember[] GroupMembers { get; }
        int MemberCount { get; }
        void AddMember(PermissionGroupMember newMember);
        void RemoveMember(PermissionGroupMember oldMember);
    }
}
