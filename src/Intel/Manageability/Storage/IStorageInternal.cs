/*
 * Declares the device operations behind third-party data storage, one per storage service method.
 * Apart from MachineAddress, RegisterApplication and the two limit queries, every call names its
 * session by the handle string that RegisterApplication returns, so the session travels with each
 * call and is not held here. Blocks are addressed by handle within a session, and permissions
 * groups by group handle within a block.
 */
using System;

namespace Intel.Manageability.Storage
{
    /// <summary>
    /// Device side of the storage feature: one method per storage service call. Every method
    /// throws StorageManagabilityException on failure.
    /// </summary>
    internal interface IStorageInternal
    {
        /// <summary>
        /// Host the device calls go to; the origin of the exceptions.
        /// </summary>
        string MachineAddress { get; }

        /// <summary>
        /// GetMTU returns its value while GetWriteEraseLimit uses an out parameter; neither takes a
        /// session.
        /// </summary>
        uint GetMTU();
        void GetWriteEraseLimit(out uint writeEraseLimit);

        /// <summary>
        /// Registers the application, then reads its handle and free bytes in the new session.
        /// </summary>
        void RegisterApplication(Guid uuid, string vendorName, string applicationName, string enterpriseName,
            out string sessionHandle, out uint applicationHandle, out uint bytesAvailable);
        /// <summary>
        /// These two can also run on their own for an open session, keyed only by its handle.
        /// </summary>
        uint GetCurrentApplicationHandle(string sessionHandle);
        uint GetBytesAvailable(string sessionHandle);
        void UnregisterApplication(string sessionHandle);
        void RemoveApplication(string sessionHandle);
        /// <summary>
        /// The array outputs are handle lists; the names behind each handle are fetched one at a
        /// time with the matching attributes call.
        /// </summary>
        void GetRegisteredApplications(string sessionHandle, out uint[] applicationHandles);
        void GetApplicationAttributes(string sessionHandle, uint applicationHandle, out string vendorName, out string applicationName);

        /// <summary>
        /// Block handles from AllocateBlock or GetAllocatedBlocks are the keys for every other
        /// block call.
        /// </summary>
        void AllocateBlock(string sessionHandle, uint size, bool hidden, string blockName, out uint blockHandle);
        void DeallocateBlock(string sessionHandle, uint blockHandle);
        void GetAllocatedBlocks(string sessionHandle, uint ownerApplicationHandle, out uint[] blockHandles);
        void GetBlockAttributes(string sessionHandle, uint blockHandle, out uint size, out bool hidden, out string blockName);
        void SetBlockName(string sessionHandle, uint blockHandle, string blockName);
        void SetBlockVisibility(string sessionHandle, uint blockHandle, bool hidden);
        /// <summary>
        /// Offsets and counts are in bytes; WriteBlock reports through bytesWritten how many bytes
        /// the device accepted.
        /// </summary>
        void ReadBlock(string sessionHandle, uint blockHandle, uint offset, uint count, out byte[] data);
        void WriteBlock(string sessionHandle, uint blockHandle, uint offset, byte[] data, out uint bytesWritten);
        void LockBlock(string sessionHandle, uint blockHandle);
        void UnlockBlock(string sessionHandle, uint blockHandle);

        /// <summary>
        /// permissions is a raw uint, so a PermissionEnum value has to be cast to it.
        /// </summary>
        void AddPermissionsGroup(string sessionHandle, uint blockHandle, uint permissions, string groupName, out uint groupHandle);
        void RemovePermissionsGroup(string sessionHandle, uint blockHandle, uint groupHandle);
        void GetPermissionsGroups(string sessionHandle, uint blockHandle, out uint[] groupHandles);
        void GetPermissionsGroupAttributes(string sessionHandle, uint blockHandle, uint groupHandle, out string groupName, out uint permissions);
        void SetPermissionsGroupName(string sessionHandle, uint blockHandle, uint groupHandle, string groupName);
        void SetPermissionsGroupPermissions(string sessionHandle, uint blockHandle, uint groupHandle, uint permissions);
        /// <summary>
        /// Member handles are passed as a whole array in each call, for both adding and removing.
        /// </summary>
        void AddPermissionsGroupMembers(string sessionHandle, uint blockHandle, uint groupHandle, uint[] memberHandles);
        void RemovePermissionsGroupMembers(string sessionHandle, uint blockHandle, uint groupHandle, uint[] memberHandles);
        void GetPermissionsGroupMembers(string sessionHandle, uint blockHandle, uint groupHandle, out uint[] memberHandles);
    }
}
