/*
 * Represents another application registered with storage and lists its blocks as the caller sees
 * them. GetBlocks walks the block handles storage reports for this application's Handle, reads
 * each block's attributes, write-erase limit and permission groups, and wraps them as
 * AccessableBlock instances with ownership false. With that flag, the Name and Hidden setters
 * refuse changes, while reads, writes and locking remain available.
 */
namespace Intel.Manageability.Storage
{
  using System;

  using Intel.Manageability.Exceptions;
  using Intel.Manageability.ErrorCodes;

#pragma warning disable 1591
  [Obsolete("VendorApplication class has been deprecated.", false)]
  internal class VendorApplication : ApplicationInfo, IVendorApplication, IApplicationInfo
  {
    private IStorageInternal storageInternal;
    private uint _MTU;
    /// <summary>
    /// Session of the application that created this wrapper, not of the vendor application itself;
    /// every storage call here is made under it.
    /// </summary>
    protected string _sessionHandle;

    /// <summary>
    /// Any storage failure aborts the whole listing and is rethrown as a GetBlocks error; a null
    /// handle list gives null.
    /// </summary>
    public IAccessableBlock[] GetBlocks()
    {
      uint[] blockHandles;
      try
      {
        storageInternal.GetAllocatedBlocks(_sessionHandle, Handle, out blockHandles);
      }
      catch (StorageManagabilityException exc)
      {
        throw new StorageManagabilityException(exc.Message, "GetBlocks", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
      }

      if (blockHandles == null)
      {
        //No errors, just no blocks
        return null;
      }

      IAccessableBlock[] returnedBlocks = new IAccessableBlock[blockHandles.Length];

      //Go through list of handles one at a time
      for (int i = 0; i < blockHandles.Length; i++)
      {
        bool hidden;
        UInt32 size;
        string name;
        UInt32 writeEraseLimit;

        try
        {
          storageInternal.GetBlockAttributes(_sessionHandle, blockHandles[i], out size, out hidden, out name);
        }
        catch (StorageManagabilityException exc)
        {
          throw new StorageManagabilityException(exc.Message, "GetBlocks", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
        }

        // The write-erase limit call takes no block handle, so each block here gets whatever value
        // storage reports at that moment.
        try
        {
          storageInternal.GetWriteEraseLimit(out writeEraseLimit);
        }
        catch (StorageManagabilityException exc)
        {
          throw new StorageManagabilityException(exc.Message, "GetBlocks", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
        }

        UInt32[] permissionGroupHandles;

        try
        {
          storageInternal.GetPermissionsGroups(_sessionHandle, blockHandles[i], out permissionGroupHandles);
        }
        catch (StorageManagabilityException exc)
        {
          throw new StorageManagabilityException(exc.Message, "GetBlocks", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
        }

        BlockPermissions[] perms = null;
        if (permissionGroupHandles != null)
        {
          perms = new BlockPermissions[permissionGroupHandles.Length];
          for (int j = 0; j < permissionGroupHandles.Length; j++)
          {
            string permName;
            uint tempPerms;

            try
            {
              storageInternal.GetPermissionsGroupAttributes(_sessionHandle, blockHandles[i], permissionGroupHandles[j], out permName, out tempPerms);
            }
            catch (StorageManagabilityException exc)
            {
              throw new StorageManagabilityException(exc.Message, "GetBlocks", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
            }

            PermissionEnum perm = (PermissionEnum)tempPerms;
            // Permission groups are built with false here, where StorageApplication.GetBlocks
            // passes true.
            perms[j] = StorageHelper.MakePermGroup(storageInternal, permName, perm, permissionGroupHandles[j], false, _sessionHandle, blockHandles[i]);
          }
        }
        // A plain AccessableBlock rather than a Block, so SetName, SetHidden and the
        // permission-group operations are not reachable through this result.
        returnedBlocks[i] = new AccessableBlock(storageInternal, _sessionHandle, blockHandles[i], name, size, hidden, writeEraseLimit, perms, this, _MTU, false);
      }

      return returnedBlocks;
    }

    /// <summary>
    /// Applies the same name checks as ApplicationInfo, allowing an empty enterprise, then stores
    /// the storage channel, MTU and session that GetBlocks uses.
    /// </summary>
    internal VendorApplication(IStorageInternal _storageInternal, string enterprise, string vendor, string application, Guid uuid, uint handle, bool handleValid, string sessionHandle, UInt32  MTU)
      : base(enterprise, vendor, application, uuid, handle, handleValid)
    {
      try
      {
        StorageHelper.CheckStringValue("enterprise", enterprise, StorageHelper.CheckString.EmptyAllowed, StorageHelper.MAX_ENTERPRISE_NAME);
        StorageHelper.CheckStringValue("vendor", vendor, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_VENDOR_NAME);
        StorageHelper.CheckStringValue("application", application, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_APPLICATION_NAME);
      }
      catch (StorageManagabilityException sme)
      {
        throw new StorageManagabilityException(sme.Message, "VendorApplication", _storageInternal.MachineAddress, sme.Failure, sme.Tip, sme.PT_STATUS);
      }

      storageInternal = _storageInternal;
      _MTU = MTU;
      _sessionHandle = sessionHandle;
    }
  }
#pragma warning restore 1591
}
