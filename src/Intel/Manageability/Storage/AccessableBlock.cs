/*
 * Wraps one storage block reached through an IStorageInternal session and caches the handle, name,
 * size, visibility, write-erase limit, permission groups and owner it was built with. Reads and
 * writes go to storageInternal with the session and block handles, split into chunks of at most
 * _MTU bytes, and a write holds the block lock for its whole run. The Name and Hidden setters
 * require ownership and a block not marked removed, update the cached field and then send the
 * change to storage. Storage exceptions are rethrown under this class's operation names, so
 * callers see which wrapper call failed.
 */
namespace Intel.Manageability.Storage
{
  using System;
  using System.Collections.Generic;

  using Intel.Manageability.Exceptions;
  using Intel.Manageability.ErrorCodes;

#pragma warning disable 1591
  [Obsolete("AccessableBlock class has been deprecated.", false)]
  internal class AccessableBlock : IAccessableBlock
  {
    /// <summary>
    /// Channel for every storage operation this block performs; assigned once in the constructor.
    /// </summary>
    protected IStorageInternal storageInternal;

    /// <summary>
    /// Session handle sent with every storage call; it comes from the application that built this
    /// wrapper.
    /// </summary>
    protected string _sessionHandle;

    /// <summary>
    /// Identifies the block to storage and is the only thing Equals, GetHashCode and the equality
    /// operators compare.
    /// </summary>
    protected uint _blockHandle;
    protected string _name;
    protected ulong _size;
    protected bool _hidden;
    protected uint _writeEraseLimit;
    protected BlockPermissions[] _permissionGroups;
    protected ApplicationInfo _owner;
    /// <summary>
    /// Set by the owning application when it deallocates the block; once true, reads, writes, Lock,
    /// Unlock and both setters throw BlockNotExist.
    /// </summary>
    protected bool _removed;
    /// <summary>
    /// True for wrappers built by the caller's own application and false for those of other
    /// vendors; it gates the Name and Hidden setters and the permission-group methods in Block.
    /// </summary>
    protected bool _amOwner;

    /// <summary>
    /// Largest byte count sent in one read or write call; larger requests are split into pieces of
    /// this size.
    /// </summary>
    private uint _MTU;

    /// <summary>
    /// The internal setter lets the owning application flag the block after deallocating it.
    /// </summary>
    internal bool Removed
    {
      get { return _removed; }
      set { _removed = value; }
    }

    public string Name
    {
      get
      {
        return _name;
      }

      internal set
      {
        try
        {
          // The new name is validated before the ownership and removal checks, so a name that is
          // too long or empty is reported even for a block the caller does not own.
          StorageHelper.CheckStringValue("block name", value, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);
        }
        catch (StorageManagabilityException sme)
        {
          // Rethrown under SetName with the machine address of the storage interface, so the
          // failure points at this call rather than at the helper.
          throw new StorageManagabilityException(sme.Message, "SetName", storageInternal.MachineAddress, sme.Failure, sme.Tip, sme.PT_STATUS);
        }

        if (!_amOwner)
        {
          throw new StorageManagabilityException("Not the owner of the block, cannot set the name", "SetName", string.Empty, StorageFailure.InvalidOwner, string.Empty);
        }
        if (_removed)
        {
          throw new StorageManagabilityException("Cannot set name on a removed block", "SetName", string.Empty, StorageFailure.BlockNotExist, string.Empty);
        }
        _name = value;
        try
        {
          storageInternal.SetBlockName(_sessionHandle, _blockHandle, _name);
        }
        catch (StorageManagabilityException exc)
        {
          throw new StorageManagabilityException(exc.Message, "SetName", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
        }
      }
    }

    public ulong Size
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

      // Runs the same owner-then-removed checks as Name, with no value validation, before sending
      // the visibility flag to storage.
      internal set
      {
        if (!_amOwner)
        {
          throw new StorageManagabilityException("Not the owner of the block, cannot set value of 'hidden' attribute", "SetHidden", string.Empty, StorageFailure.InvalidOwner, string.Empty);
        }
        else if (_removed)
        {
          throw new StorageManagabilityException("Cannot set 'hidden' attribute on a removed block", "SetHidden", string.Empty, StorageFailure.BlockNotExist, string.Empty);
        }

        _hidden = value;
        try
        {
          storageInternal.SetBlockVisibility(_sessionHandle, _blockHandle, _hidden);
        }
        catch (StorageManagabilityException exc)
        {
          throw new StorageManagabilityException(exc.Message, "SetHidden", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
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
    /// Returns the bytes read and reports their count through bytesRead, which is taken from the
    /// lengths storage actually returns rather than from the requested count.
    /// </summary>
    public byte[] ReadFromBlock(uint offset, uint count, out int bytesRead)
    {
      if (_removed)
      {
        throw new StorageManagabilityException("Cannot read from block that has been removed", "ReadFromBlock", string.Empty, StorageFailure.BlockNotExist, string.Empty);
      }
      byte[] theData = null;
      bytesRead = 0;

      // Up to _MTU bytes take one ReadBlock call, and the array storage returns is handed back as
      // is; larger requests are assembled into a new buffer of count bytes.
      if (count <= _MTU)
      {
        try
        {
          storageInternal.ReadBlock(_sessionHandle, _blockHandle, offset, count, out theData);
        }
        catch (StorageManagabilityException exc)
        {
          throw new StorageManagabilityException(exc.Message, "ReadFromBlock", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
        }
        bytesRead += theData.Length;
      }
      else
      {
        // Each pass asks for the smaller of _MTU and the remaining count, then advances offset,
        // destination index and remaining count by the length returned. Example: with _MTU 512 and
        // count 1300, the reads are 512, 512 and 276 bytes.
        theData = new byte[count];
        UInt32 copyTo = 0;
        UInt32 readAmount;
        while (count > 0)
        {
          readAmount = _MTU;
          if (count < _MTU)
          {
            readAmount = count;
          }
          byte[] readIn;
          storageInternal.ReadBlock(_sessionHandle, _blockHandle, offset, readAmount, out readIn);
          Int32 bytesCopied = readIn.Length;
          readIn.CopyTo(theData, copyTo);

          count -= (uint)bytesCopied;
          offset += (uint)bytesCopied;
          copyTo += (uint)bytesCopied;
          bytesRead += bytesCopied;
        }
      }
      return theData;
    }

    /// <summary>
    /// Checks data, removal and range, then locks, writes in one call or in _MTU-sized chunks,
    /// unlocks, and returns the sum of the byte counts storage reports.
    /// </summary>
    public uint WriteToBlock(uint offset, uint count, byte[] data)
    {
      if (data == null)
      {
        throw new StorageManagabilityException("Invalid data", "WriteToBlock", string.Empty, StorageFailure.InvalidParameter, string.Empty);
      }
      if (_removed)
      {
        throw new StorageManagabilityException("Cannot write to block that has been removed", "WriteToBlock", string.Empty, StorageFailure.BlockNotExist, string.Empty);
      }
      // The sum is computed in uint, so an offset plus count above uint.MaxValue wraps around
      // before the comparison with the block size.
      if (offset + count > _size)
      {
        throw new StorageManagabilityException("Requested write amount at requested offset exceeds block size: " + StatusCodes.ToString(PT_STATUS.PT_STATUS_INVALID_BYTE_COUNT), "WriteToBlock", string.Empty, StorageFailure.InvalidByteCount, string.Empty);
      }

      try
      {
        // The block is locked for the whole write and unlocked after every chunk succeeds; a
        // storage failure inside the write releases the lock before throwing.
        Lock();
      }
      //non fatal exception means I wasn't able to lock this block. don't unlock it
      catch (StorageManagabilityException exc)
      {
        // The outer exception keeps the storage failure code, and an inner exception with the
        // failure BlockLockedByOther is attached to it.
        throw new StorageManagabilityException("Failed to write to block.", "WriteToBlock", exc.MachineOrigin, exc.Failure, exc.Tip, new StorageManagabilityException("LockBlock failed: PT_STATUS_BLOCK_LOCKED_BY_OTHER: The specified block is locked by another application.", "LockBlock", exc.MachineOrigin, StorageFailure.BlockLockedByOther, string.Empty));
      }

      // bytesWritten holds the count from the latest WriteBlock call; totalBytesWritten adds them
      // up for the return value.
      uint bytesWritten = 0;
      UInt32 totalBytesWritten = 0;

      //If it's small enough for one shot
      if (count <= _MTU)
      {
        try
        {
          // The single-shot path sends no more than count bytes of the data array.
          byte[] dataToWrite = data;
          if (data.Length > count)
          {
            dataToWrite = new byte[count];
            Array.Copy(data, dataToWrite, count);
          }
          storageInternal.WriteBlock(_sessionHandle, _blockHandle, offset, dataToWrite, out bytesWritten);
        }
        catch (StorageManagabilityException exc)
        {
          // TryUnlock discards any unlock error, so the write failure is the one the caller sees.
          TryUnlock();
          throw new StorageManagabilityException(exc.Message, "WriteToBlock", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
        }
        totalBytesWritten = bytesWritten;
      }

      else
      {
        // Index into data of the next byte to send; it moves in step with offset.
        UInt32 copyFrom = 0;

        while (count > 0)
        {
          // Each chunk is the smaller of _MTU and the remaining count, copied from data starting
          // at copyFrom. Example: with _MTU 512 and count 1100, the chunks are 512, 512 and 76
          // bytes when storage writes each one in full.
          UInt32 currentWrite = _MTU;
          if (count < _MTU)
          {
            currentWrite = count;
          }
          byte[] dataToSend = new byte[currentWrite];
          for (int i = 0; i < currentWrite; i++)
          {
            dataToSend[i] = data[i + copyFrom];
          }

          try
          {
            storageInternal.WriteBlock(_sessionHandle, _blockHandle, offset, dataToSend, out bytesWritten);
          }
          catch (StorageManagabilityException exc)
          {
            TryUnlock();
            throw new StorageManagabilityException(exc.Message, "WriteToBlock", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
          }

          // copyFrom, offset and count all move by the bytes storage reports as written.
          copyFrom += bytesWritten;
          offset += bytesWritten;
          count = count - bytesWritten;
          totalBytesWritten += bytesWritten;
        }
      }
      try
      {
        // Reached only after every write call succeeded; an unlock error here is rethrown with the
        // inner exception in place of a status code.
        Unlock();
      }
      catch (StorageManagabilityException exc)
      {
        throw new StorageManagabilityException(exc.Message, "WriteToBlock", exc.MachineOrigin, exc.Failure, exc.Tip, exc.InnerException);
      }
      return totalBytesWritten;
    }

    /// <summary>
    /// Refuses removed blocks, then asks storage to lock the block for this session; storage errors
    /// are rethrown under the name Lock without their status code.
    /// </summary>
    public void Lock()
    {
      if (_removed)
      {
        throw new StorageManagabilityException("Cannot lock block that has been removed", "Lock", string.Empty, StorageFailure.BlockNotExist, string.Empty);
      }
      try
      {
        storageInternal.LockBlock(_sessionHandle, _blockHandle);
      }
      catch (StorageManagabilityException exc)
      {
        throw new StorageManagabilityException(exc.Message, "Lock", exc.MachineOrigin, exc.Failure, exc.Tip);
      }
    }

    /// <summary>
    /// Mirror of Lock: refuses removed blocks and rethrows storage errors under the name Unlock
    /// without their status code.
    /// </summary>
    public void Unlock()
    {
      if (_removed)
      {
        throw new StorageManagabilityException("Cannot unlock block that has been removed", "Unlock", string.Empty, StorageFailure.BlockNotExist, string.Empty);
      }
      try
      {
        storageInternal.UnlockBlock(_sessionHandle, _blockHandle);
      }
      catch (StorageManagabilityException exc)
      {
        throw new StorageManagabilityException(exc.Message, "Unlock", exc.MachineOrigin, exc.Failure, exc.Tip);
      }
    }

    /// <summary>
    /// Best-effort unlock for the write failure paths; any StorageManagabilityException from
    /// Unlock, including its removed-block check, is dropped.
    /// </summary>
    private void TryUnlock()
    {
      try
      {
        Unlock();
      }
      catch (StorageManagabilityException)
      {
      }
    }

    /// <summary>
    /// Hash based on the block handle, matching Equals.
    /// </summary>
    public override int GetHashCode()
    {
      return _blockHandle.GetHashCode();
    }

    /// <summary>
    /// Two wrappers are equal when their block handles match, whatever their names, sessions or
    /// cached attributes. Since Block derives from this class, a Block and an AccessableBlock with
    /// the same handle compare equal.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;

      AccessableBlock i = obj as AccessableBlock;
      if ((object)i == null)
        return false;

      return _blockHandle == i._blockHandle;
    }

    public static bool operator ==(AccessableBlock left, AccessableBlock right)
    {
      // A null left operand compares equal only to a null right operand.
      if ((object)left == null)
        return (object)right == null;

      return left.Equals(right);
    }

    /// <summary>
    /// Follows the same null rule as ==: a null left side differs from any non-null right side.
    /// </summary>
    public static bool operator !=(AccessableBlock left, AccessableBlock right)
    {
      if ((object)left == null)
        return (object)right != null;

      return !left.Equals(right);
    }

    /// <summary>
    /// Validates the name against MAX_BLOCK_NAME before assigning any field, and reports a failure
    /// with the machine address of the supplied storage interface.
    /// </summary>
    internal AccessableBlock( IStorageInternal _storageInternal, string sessionHandle, uint blockHandle, string name, ulong size,
      bool hidden, uint writeEraseLimit, BlockPermissions[] permissionGroups, ApplicationInfo owner, uint MTU, bool amOwner)
    {
      try
      {
        StorageHelper.CheckStringValue("name", name, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);
      }
      catch (StorageManagabilityException sme)
      {
        throw new StorageManagabilityException(sme.Message, "AccessableBlock", _storageInternal.MachineAddress, sme.Failure, sme.Tip, sme.PT_STATUS);
      }

      storageInternal = _storageInternal;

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
#pragma warning restore 1591
}
