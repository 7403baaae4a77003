/*
 * Extends the block wrapper with the owner-side operations: renaming, changing visibility, and
 * adding or removing permission groups. SetName and SetHidden go through the base class's internal
 * property setters, which enforce ownership and the removed flag. CreatePermissionGroup registers
 * a group with storage and then appends a wrapper for it to the cached array that PermissionGroups
 * returns.
 */
namespace Intel.Manageability.Storage
{
  using System;

  using Intel.Manageability.Exceptions;
  using Intel.Manageability.ErrorCodes;

#pragma warning disable 1591
  [Obsolete("Block class has been deprecated.", false)]
  internal class Block : AccessableBlock, IBlock, IAccessableBlock
  {
    public void SetName(string newName)
    {
      try
      {
        // The name is checked here under the parameter label newName, and the Name setter then
        // checks it again.
        StorageHelper.CheckStringValue("newName", newName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);
      }
      catch (StorageManagabilityException sme)
      {
        throw new StorageManagabilityException(sme.Message, "SetName", storageInternal.MachineAddress, sme.Failure, sme.Tip, sme.PT_STATUS);
      }
      Name = newName;
    }

    public void SetHidden(bool newValue)
    {
      Hidden = newValue;
    }

    /// <summary>
    /// Checks the name length, then removal, then ownership, and only then asks storage for a new
    /// group handle.
    /// </summary>
    public IBlockPermissions CreatePermissionGroup(string name, PermissionEnum perm)
    {
      try
      {
        StorageHelper.CheckStringValue("name", name, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_PERMISSION_NAME);
      }
      catch (StorageManagabilityException sme)
      {
        throw new StorageManagabilityException(sme.Message, "CreatePermissionGroup", storageInternal.MachineAddress, sme.Failure, sme.Tip, sme.PT_STATUS);
      }

      if (_removed)
      {
        throw new StorageManagabilityException("Cannot create permission group for a block that has been removed", "CreatePermissionGroup", string.Empty, StorageFailure.BlockNotExist, string.Empty);
      }
      if (!_amOwner)
      {
        throw new StorageManagabilityException("CreatePermissionGroup: not owner", "CreatePermissionGroup", string.Empty, StorageFailure.BlockNotExist, string.Empty);
      }

      UInt32 permissionsHandle;
      try
      {
        storageInternal.AddPermissionsGroup(_sessionHandle, _blockHandle, (uint)perm, name, out permissionsHandle);
      }
      catch (StorageManagabilityException exc)
      {
        throw new StorageManagabilityException(exc.Message, "Unlock", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
      }

      // The wrapper receives the handle storage issued along with this block's session, block
      // handle and ownership flag, so it acts on the same block.
      BlockPermissions newPermGroup = new BlockPermissions(name, perm, _sessionHandle, storageInternal, _blockHandle, permissionsHandle, _amOwner);

      // The array is copied into one a slot longer so the new group lands at the end, and a block
      // built without groups starts a one-element array. Example: three cached groups become four,
      // with the new one at index 3.
      if (_permissionGroups == null)
      {
        _permissionGroups = new BlockPermissions[1];
        _permissionGroups[0] = newPermGroup;
      }
      else
      {
        BlockPermissions[] tempPG = new BlockPermissions[_permissionGroups.Length + 1];
        int i = 0;
        for (; i < _permissionGroups.Length; i++)
        {
          tempPG[i] = _permissionGroups[i];
        }
        tempPG[i] = newPermGroup;
        _permissionGroups = tempPG;
      }
      return newPermGroup;
    }

    public void RemovePermissionGroup(IBlockPermissions groupToRemove)
    {
      if (_removed)
      {
        throw new StorageManagabilityException("Cannot remove permission group from a block that has been removed", "RemovePermissionGroup", string.Empty, StorageFailure.BlockNotExist, string.Empty);
      }
      if (!_amOwner)
      {
        throw new StorageManagabilityException("RemovePermissionGroup: not owner", "RemovePermissionGroup", string.Empty, StorageFailure.InvalidOwner, string.Empty);
      }

      // The cast requires the argument to be a BlockPermissions; any other IBlockPermissions
      // implementation throws InvalidCastException.
      BlockPermissions perm = (BlockPermissions)groupToRemove;
      try
      {
        storageInternal.RemovePermissionsGroup(_sessionHandle, _blockHandle, perm.PermissionsHandle);
      }
      catch (StorageManagabilityException exc)
      {
        throw new StorageManagabilityException(exc.Message, "RemovePermissionGroup", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
      }
    }

    /// <summary>
    /// Exposes the handle so StorageApplication.RemoveBlock can deallocate the block.
    /// </summary>
    internal UInt32 BlockHandle
    {
      get
      {
        return _blockHandle;
      }
    }

    /// <summary>
    /// Runs the base constructor's name check a second time, after the base body has already
    /// checked and stored the name.
    /// </summary>
    internal Block(IStorageInternal _storageInternal, string sessionHandle, uint blockHandle, string name, ulong size, bool hidden,
      uint writeEraseLimit, BlockPermissions[] permissionGroups, ApplicationInfo owner, UInt32 MTU, bool amOwner)
      : base(_storageInternal, sessionHandle, blockHandle, name, size, hidden, writeEraseLimit, permissionGroups, owner, MTU, amOwner)
    {
      try
      {
        StorageHelper.CheckStringValue("name", name, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);
      }
      catch (StorageManagabilityException sme)
      {
        throw new StorageManagabilityException(sme.Message, "Block", storageInternal.MachineAddress, sme.Failure, sme.Tip, sme.PT_STATUS);
      }
    }
  }
#pragma warning restore 1591
}
