/*
 * Wraps one block held by the third-party data storage service, addressed by a session handle and
 * a block handle. AccessableBlockImpl reads, writes, locks and unlocks the block, and only an
 * owner may rename it or hide it. Each device call returns a numeric status; anything other than
 * success becomes a ManageabilityException. Requests larger than the MTU are split into frames of
 * at most that size. A write takes the block lock for its own duration and releases it only if the
 * lock was not already held. BlockImpl adds owner operations for creating and removing permission
 * groups, and the Removed flag, once set, makes most operations throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Exceptions;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Storage;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    class AccessableBlockImpl : IAccessableBlock
    {
        /// <summary>
        /// Every device call in this file goes through this service, passing the session and block
        /// handles below.
        /// </summary>
        protected AMT_ThirdPartyDataStorageService _dataStorageService;
        protected String _sessionHandle;
        protected uint _blockHandle;
        protected String _name;
        /// <summary>
        /// Size of the block in bytes. WriteToBlock uses it as the upper bound for offset plus
        /// count.
        /// </summary>
        protected UInt64 _size;
        protected bool _hidden;
        protected uint _writeEraseLimit;
        /// <summary>
        /// Permission groups as supplied at construction; CreatePermissionGroup appends to it. It
        /// may be null when no groups were given.
        /// </summary>
        protected BlockPermissionsImpl[] _permissionGroups;
        protected ApplicationInfoImpl _owner;
        /// <summary>
        /// Once true, reading, writing, locking, unlocking and the Name and Hidden setters all
        /// throw.
        /// </summary>
        protected bool _removed;
        /// <summary>
        /// Gates renaming, changing visibility and creating or removing permission groups. Blocks
        /// listed by VendorApplicationImpl.GetBlocks are built with false.
        /// </summary>
        protected bool _amOwner;
        /// <summary>
        /// Largest byte count requested in a single ReadBlock or WriteBlock call. Larger requests
        /// are sent as a sequence of frames of this size.
        /// </summary>
        private uint _MTU;
        /// <summary>
        /// Lock state as changed by Lock and Unlock on this object only. Lock makes no device call
        /// while it is set, and Unlock makes a call only when it is set.
        /// </summary>
        private bool _isLocked;

        internal bool Removed
        {
            get { return _removed; }
            set { _removed = value; }
        }

        #region IAccessableBlock Members

        public String Name
        {
            get
            {
                return _name;
            }
            internal set
            {
                // The checks run in this order: name validity, then ownership, then removal. Only
                // after all three pass is the device contacted.
                StorageHelper.CheckStringValue("block name", value, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);

                if (!_amOwner)
                {
                    throw new ManageabilityException("Not the owner of the block, cannot set the name");
                }

                if (_removed)
                {
                    throw new ManageabilityException("Cannot set name on a removed block");
                }

                _name = value;
                // The service returns a numeric code, which is cast to PT_STATUS. Any value other
                // than success throws, with the status text in the message.
                PT_STATUS rslt = (PT_STATUS)_dataStorageService.SetBlockName(_sessionHandle, _blockHandle, value);
                if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("SetBlockName failed: " + StatusCodes.ToString(rslt));
                }
            }
        }

        public UInt64 Size
        {
            get
            {
                return _size;
            }
        }

        public bool Hidden
        {
            get
            {
                return _hidden;
            }
            internal set
            {
                // Unlike the Name setter, no value check applies here; only ownership and removal
                // are checked before the device call.
                if (!_amOwner)
                {
                    throw new ManageabilityException("Not the owner of the block, cannot set value of 'hidden' attribute");
                }

                if (_removed)
                {
                    throw new ManageabilityException("Cannot set 'hidden' attribute on a removed block");
                }

                _hidden = value;
                PT_STATUS rslt = (PT_STATUS)_dataStorageService.SetBlockVisibility(_sessionHandle, _blockHandle, value);
                if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("SetBlockVisibility failed: " + StatusCodes.ToString(rslt));
                }
            }
        }

        public uint WriteEraseLimit
        {
            get
            {
                return _writeEraseLimit;
            }
        }

        public IBlockPermissions[] PermissionGroups
        {
            get
            {
                return _permissionGroups;
            }
        }

        public IApplicationInfo Owner
        {
            get
            {
                return _owner;
            }
        }

        /// <summary>
        /// Returns the bytes read and reports how many there are in bytesRead. In the single-call
        /// path the returned array is whatever the service gave back, so its length can be below
        /// count.
        /// </summary>
        public byte[] ReadFromBlock(uint offset, uint count, out int bytesRead)
        {
            if (_removed)
            {
                throw new ManageabilityException("Cannot read from block that has been removed");
            }

            bytesRead = 0;
            byte[] data;

            // MTU frame size check
            if (count <= _MTU)
            {
                // A request of up to MTU bytes goes out as one call. Here bytesRead equals the
                // length of the returned array.
                PT_STATUS rslt = (PT_STATUS)_dataStorageService.ReadBlock(_sessionHandle, _blockHandle, offset, count, out data);
                if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("ReadBlock failed: " + StatusCodes.ToString(rslt));
                }
                bytesRead += data.Length;
            }
            else
            {
                // The destination buffer is sized to the full request, and each frame is copied
                // into it at readOffset.
                data = new byte[count];

                // Determine the number of frames to read
                UInt32 readCount;
                UInt32 readOffset = 0;

                // Each frame requests the smaller of MTU and the bytes still needed. Example: MTU
                // 1000 and count 2500 give three requests of 1000, 1000 and 500 bytes, at offset,
                // offset+1000 and offset+2000, copied to buffer positions 0, 1000 and 2000.
                while (count > 0)
                {
                    // Setup up number of bytes to read at this iteration
                    readCount = _MTU;

                    if (count < _MTU)
                    {
                        readCount = count;
                    }
                    
                    // Perform the read
                    byte[] current;
                    PT_STATUS rslt = (PT_STATUS)_dataStorageService.ReadBlock(_sessionHandle, _blockHandle, offset, readCount, out current);
                    if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        throw new ManageabilityException("ReadBlock failed: " + StatusCodes.ToString(rslt));
                    }

                    int currentLength = current.Length;
                    current.CopyTo(data, readOffset);
                    // Progress is counted by the length actually returned rather than the length
                    // requested, so after a short frame the next request asks for the rest.
                    count -= (uint)currentLength;
                    
                    offset += (uint)currentLength;
                    readOffset += (uint)currentLength;
                    bytesRead += currentLength;
                }
            }

            return data;
        }

        /// <summary>
        /// Returns the total number of bytes the service reports as written. Only the first count
        /// bytes of data are sent.
        /// </summary>
        public uint WriteToBlock(uint offset, uint count, byte[] data)
        {
            if (_removed)
            {
                throw new ManageabilityException("Cannot write to block that has been removed");
            }

            // Bounds check against the block size. Example: with a size of 4096, offset 4000 and
            // count 200 give 4200, so the call throws before any lock is taken.
            if (offset + count > _size)
            {
                throw new ManageabilityException("Requested write amount at requested offset exceed block size: " + StatusCodes.ToString(PT_STATUS.PT_STATUS_INVALID_BYTE_COUNT));
            }

            // Lock block; will unlock at end if previously unlocked
            bool prevLockState = _isLocked;
            // If Lock throws, the method exits before any write, and there is nothing to release.
            this.Lock();

            UInt32 bytesWritten = 0;
            UInt32 bytesWrittenTotal = 0;

            // MTU frame size check
            if (count <= _MTU)
            {
                // In this single-call path only the first count bytes of data are sent.
                byte[] toSend = data;
                // A data array longer than count is trimmed to its first count bytes. A shorter
                // array is sent as it is.
                if (data.Length > count)
                {
                    toSend = new byte[count];
                    Array.Copy(data, toSend, count);
                }
                PT_STATUS rslt = (PT_STATUS)_dataStorageService.WriteBlock(_sessionHandle, _blockHandle, offset, toSend, out bytesWritten);
                if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    // A failed write releases a lock taken by this call before throwing.
                    if (!prevLockState)
                    {
                        this.Unlock();
                    }
                    throw new ManageabilityException("WriteBlock failed: " + StatusCodes.ToString(rslt));
                }

                bytesWrittenTotal = bytesWritten;
            }
            else
            {
                // Determine the number of frames to write
                UInt32 writeOffset = 0;
                UInt32 writeCount;
                byte[] toWrite;

                // Source bytes and the device offset both advance by bytesWritten.
                while (count > 0)
                {
                    // Setup up number of bytes to write at this iteration
                    writeCount = _MTU;

                    if (count < _MTU)
                    {
                        writeCount = count;
                    }

                    // Each frame is copied from data starting at writeOffset. Example: MTU 1000
                    // and count 2500 send frames of 1000, 1000 and 500 bytes taken from data[0],
                    // data[1000] and data[2000].
                    toWrite = new byte[writeCount];
                    for (int i = 0; i < writeCount; i++)
                    {
                        toWrite[i] = data[i + writeOffset];
                    }

                    // Perform the write
                    PT_STATUS rslt = (PT_STATUS)_dataStorageService.WriteBlock(_sessionHandle, _blockHandle, offset, toWrite, out bytesWritten);
                    if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        if (!prevLockState)
                        {
                            this.Unlock();
                        }
                        throw new ManageabilityException("WriteBlock failed: " + StatusCodes.ToString(rslt));
                    }

                    // The source position, the device offset and the remaining count all advance
                    // by the amount the service reports. After a partial write, the next frame
                    // starts at the first unwritten byte.
                    writeOffset += bytesWritten;
                    offset += bytesWritten;
                    count -= bytesWritten;
                    bytesWrittenTotal += bytesWritten;
                }
            }

            // Unlock block if previously unlocked
            if (!prevLockState)
            {
                // A lock the caller took with Lock before this write is kept. Only a lock taken by
                // this call is released.
                this.Unlock();
            }

            return bytesWrittenTotal;
        }

        /// <summary>
        /// Calling this again while locked does nothing. The removal check still runs first, so a
        /// removed block throws even if it is already locked.
        /// </summary>
        public void Lock()
        {
            if (_removed)
            {
                throw new ManageabilityException("Cannot lock block that has been removed");
            }

            if (_isLocked)
            {
                return;
            }

            PT_STATUS rslt = (PT_STATUS)_dataStorageService.LockBlock(_sessionHandle, _blockHandle);
            if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("LockBlock failed: " + StatusCodes.ToString(rslt));
            }

            _isLocked = true;
        }

        /// <summary>
        /// When the block is not locked this does nothing, apart from the removal check.
        /// </summary>
        public void Unlock()
        {
            if (_removed)
            {
                throw new ManageabilityException("Cannot unlock block that has been removed");
            }
                                          
            if (_isLocked)
            {
                PT_STATUS rslt = (PT_STATUS)_dataStorageService.UnlockBlock(_sessionHandle, _blockHandle);
                if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("UnlockBlock failed: " + StatusCodes.ToString(rslt));
                }

                _isLocked = false;
            }
        }

        #endregion

        /// <summary>
        /// Hash based on the block handle, matching Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return _blockHandle.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            AccessableBlockImpl b = obj as AccessableBlockImpl;
            if ((object)b == null)
                return false;

            // Blocks are equal when their block handles match; session, name and size are ignored.
            // A BlockImpl and an AccessableBlockImpl with the same handle compare equal.
            return (this._blockHandle == b._blockHandle);
        }

        public static bool operator ==(AccessableBlockImpl left, AccessableBlockImpl right)
        {
            // A null left side is equal only to null.
            if ((object)left == null)
                return (object)right == null;

            return left.Equals(right);
        }

        public static bool operator !=(AccessableBlockImpl left, AccessableBlockImpl right)
        {
            if ((object)left == null)
                return (object)right != null;

            return !left.Equals(right);
        }

        /// <summary>
        /// Only the name is checked. The object starts unlocked and not removed, and the other
        /// arguments are stored as given.
        /// </summary>
        internal AccessableBlockImpl(AMT_ThirdPartyDataStorageService dataStorageService, String sessionHandle, uint blockHandle, String name, UInt64 size, bool hidden, uint writeEraseLimit, BlockPermissionsImpl[] permissionGroups, ApplicationInfoImpl owner, uint MTU, bool amOwner)
        {
            StorageHelper.CheckStringValue("name", name, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);

            _dataStorageService = dataStorageService;
            _sessionHandle = sessionHandle;
            _blockHandle = blockHandle;
            _name = name;
            _size = size;
            _hidden = hidden;
            _writeEraseLimit = writeEraseLimit;
            _permissionGroups = permissionGroups;
            _owner = owner;
            _MTU = MTU;
            _amOwner = amOwner;
        }
    }

    /// <summary>
    /// A block seen by its owner application. It adds renaming, hiding and permission-group
    /// management on top of the shared read, write and lock operations.
    /// </summary>
    class BlockImpl : AccessableBlockImpl, IBlock
    {
        #region IBlock Members

        public void SetName(string newName)
        {
            StorageHelper.CheckStringValue("newName", newName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);

            // Goes through the Name setter, which checks the name again and also enforces
            // ownership and removal.
            this.Name = newName;
        }

        public void SetHidden(bool newValue)
        {
            // The ownership and removal checks happen inside the Hidden setter.
            this.Hidden = newValue;
        }

        /// <summary>
        /// Creates the group on the device first, then tracks it locally. If the device call fails,
        /// _permissionGroups is left unchanged.
        /// </summary>
        public IBlockPermissions CreatePermissionGroup(string name, PermissionEnum perm)
        {
            StorageHelper.CheckStringValue("name", name, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_PERMISSION_NAME);

            if (_removed)
            {
                throw new ManageabilityException("Cannot create permission group for block that has been removed");
            }

            if (!_amOwner)
            {
                throw new ManageabilityException("CreatePermissionGroup: not owner");
            }

            UInt32 handle;
            // The service returns the new group's handle. It is stored in the group object and
            // used for all later calls on that group.
            PT_STATUS rslt = (PT_STATUS)_dataStorageService.AddPermissionsGroup(_sessionHandle, _blockHandle, (UInt32)perm, name, out handle);
            if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("AddPermissionsGroup failed: " + StatusCodes.ToString(rslt));
            }

            // The new group shares this block's session, service, block handle and ownership flag.
            BlockPermissionsImpl p = new BlockPermissionsImpl(name, perm, _sessionHandle, _dataStorageService, _blockHandle, handle, _amOwner);

            // The array is null when the block was built without groups. In that case a
            // one-element array is created.
            if (this._permissionGroups == null)
            {
                _permissionGroups = new BlockPermissionsImpl[1];
                _permissionGroups[0] = p;
            }
            else
            {
                // Grows the array by one and puts the new group last. Example: two existing groups
                // produce a three-element array with the new group at index 2.
                int numPerms = _permissionGroups.Length + 1;
                BlockPermissionsImpl[] newPerms = new BlockPermissionsImpl[numPerms];
                int i = 0;
                for (; i < _permissionGroups.Length; i++)
                {
                    newPerms[i] = _permissionGroups[i];
                }
                newPerms[i] = p;
                _permissionGroups = newPerms;
            }

            return p;
        }

        public void RemovePermissionGroup(IBlockPermissions groupToRemove)
        {
            if (_removed)
            {
                throw new ManageabilityException("Cannot remove permission group from block that has been removed");
            }

            if (!_amOwner)
            {
                throw new ManageabilityException("RemovePermissionGroup: not owner");
            }

            // The cast throws InvalidCastException if the argument is some other IBlockPermissions
            // implementation.
            BlockPermissionsImpl p = (BlockPermissionsImpl)groupToRemove;

            // The group is removed from the device only; this method leaves _permissionGroups as
            // it is.
            PT_STATUS rslt = (PT_STATUS)_dataStorageService.RemovePermissionsGroup(_sessionHandle, _blockHandle, p.PermissionsHandle);
            if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("RemovePermissionsGroup failed: " + StatusCodes.ToString(rslt));
            }
        }

        #endregion

        /// <summary>
        /// Block handle exposed inside the assembly; permission groups are addressed together with
        /// it.
        /// </summary>
        internal uint BlockHandle { get { return _blockHandle; } }

        internal BlockImpl(AMT_ThirdPartyDataStorageService dataStorageService, String sessionHandle, uint blockHandle, String name, UInt64 size, bool hidden, uint writeEraseLimit, BlockPermissionsImpl[] permissionGroups, ApplicationInfoImpl owner, uint MTU, bool amOwner)
            : base(dataStorageService, sessionHandle, blockHandle, name, size, hidden, writeEraseLimit, permissionGroups, owner, MTU, amOwner)
        {
            // Repeats the name check that the base constructor has already run.
            StorageHelper.CheckStringValue("name", name, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);
        }
    }
}
