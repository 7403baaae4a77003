/*
 * Represents the caller's own registered application and works on its storage through a session
 * handle. CreateBlock allocates storage and returns an owner-side Block, and RemoveBlock
 * deallocates one and adds its size back to BytesAvailable. GetBlocks rebuilds Block wrappers from
 * the handles, attributes and permission groups that storage reports. VendorApps lists the other
 * registered applications as VendorApplication wrappers sharing this session. Unregister and
 * RemoveApplication clear the session handle, and RemoveApplication then throws
 * UnregisteredApplication.
 */
namespace Intel.Manageability.Storage
{
  using System;

  using Intel.Manageability.Exceptions;
  using Intel.Manageability.ErrorCodes;

#pragma warning disable 1591
  [Obsolete("StorageApplication class has been deprecated.", false)]
  internal class StorageApplication : ApplicationInfo, IStorageApplication, IApplicationInfo
  {
    /// <summary>
    /// Rebuilt on every read of VendorApps.
    /// </summary>
    VendorApplication[] _vendorApps = null;
    private IStorageInternal storageInternal;
    private uint _MTU;

    /// <summary>
    /// The setter is private; the constructor sets the session handle, and Unregister and
    /// RemoveApplication clear it through the backing field.
    /// </summary>
    public string SessionHandle { get { return _sessionHandle; } private set { _sessionHandle = value; } }

    private string _sessionHandle = null;

    /// <summary>
    /// Validates the name, allocates the block, reads the write-erase limit (a call that takes no
    /// block handle), then wraps the new handle in an owner-side Block with no permission groups.
    /// </summary>
    public IBlock CreateBlock(string blockName, uint size, bool hidden)
    {
      try
      {
        StorageHelper.CheckStringValue("blockName", blockName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);
      }
      catch (StorageManagabilityException sme)
      {
        throw new StorageManagabilityException(sme.Message, "CreateBlock", storageInternal.MachineAddress, sme.Failure, sme.Tip, sme.PT_STATUS);
      }

      UInt32 blockHandle;
      UInt32 writeEraseLimit;

      try
      {
        storageInternal.AllocateBlock(_sessionHandle, size, hidden, blockName, out blockHandle);
      }
      catch (StorageManagabilityException exc)
      {
        throw new StorageManagabilityException(exc.Message, "CreateBlock", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
      }

      try
      {
        storageInternal.GetWriteEraseLimit(out writeEraseLimit);
      }
      catch (StorageManagabilityException exc)
      {
        throw new StorageManagabilityException(exc.Message, "CreateBlock", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
      }

      // Passing this as the owner and true for amOwner lets the caller rename and hide the new
      // block and manage its permissions.
      Block theBlock = new Block(storageInternal, _sessionHandle, blockHandle, blockName, size, hidden, writeEraseLimit, null, this, _MTU, true);

      // The local counter goes down only after allocation and the limit query have succeeded.
      // Example: with 4096 bytes available, a 1000-byte block leaves 3096.
      BytesAvailable -= size;

      return theBlock;
    }

    public void RemoveBlock(IBlock theBlock)
    {
      if (theBlock != null)
      {
        // The cast requires a Block; other IBlock implementations throw InvalidCastException.
        Block theExactBlock = (Block)theBlock;

        if (theExactBlock.Removed)
        {
          throw new StorageManagabilityException("Cannot remove a block that has already been removed", "RemoveBlock", string.Empty, StorageFailure.BlockNotExist, string.Empty);
        }
        else
        {
          // The flag is set before DeallocateBlock runs, so even when storage fails, the wrapper
          // refuses further use and a second RemoveBlock throws BlockNotExist.
          theExactBlock.Removed = true;
          try
          {
            storageInternal.DeallocateBlock(_sessionHandle, theExactBlock.BlockHandle);
          }
          catch (StorageManagabilityException exc)
          {
            throw new StorageManagabilityException(exc.Message, "RemoveBlock", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
          }
          // Adds the block's size back, the reverse of the subtraction in CreateBlock.
          BytesAvailable += (uint)theBlock.Size;
        }
      }
      else
      {
        throw new StorageManagabilityException("The requested block to remove is null.", "RemoveBlock", string.Empty, StorageFailure.InvalidParameter, string.Empty);
      }
    }

    /// <summary>
    /// Asks storage for the blocks allocated to this application's Handle and builds an owner-side
    /// Block for each; a null handle list gives null rather than an empty array.
    /// </summary>
    public IBlock[] GetBlocks()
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
        return null;
      }

      IBlock[] returnedBlocks = new IBlock[blockHandles.Length];

      for (int i = 0; i < blockHandles.Length; i++)
      {
        bool hidden;
        UInt32 size;
        string name;
        UInt32 writeEraseLimit;

        // For each block, the attributes, the write-erase limit and the permission group handles
        // are fetched in turn; any failure aborts the whole listing as a GetBlocks error.
        try
        {
          storageInternal.GetBlockAttributes(_sessionHandle, blockHandles[i], out size, out hidden, out name);
        }
        catch (StorageManagabilityException exc)
        {
          throw new StorageManagabilityException(exc.Message, "GetBlocks", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
        }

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
            // The permission groups here receive true, where VendorApplication.GetBlocks passes
            // false.
            perms[j] = StorageHelper.MakePermGroup(storageInternal, permName, perm, permissionGroupHandles[j], true, _sessionHandle, blockHandles[i]);
          }
        }
        returnedBlocks[i] = new Block(storageInternal, _sessionHandle, blockHandles[i], name, size, hidden, writeEraseLimit, perms, this, _MTU, true);
      }
      return returnedBlocks;
    }

    /// <summary>
    /// A second call finds no session and does nothing, so repeated unregistering does not throw.
    /// </summary>
    public void Unregister()
    {
      if (_sessionHandle != null)
      {
        try
        {
          storageInternal.UnregisterApplication(_sessionHandle);
        }
        catch (StorageManagabilityException exc)
        {
          throw new StorageManagabilityException(exc.Message, "Unregister", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
        }
        _sessionHandle = null;
      }
    }

    /// <summary>
    /// Unlike Unregister, this throws when the session is already gone.
    /// </summary>
    public void RemoveApplication()
    {
      if (_sessionHandle == null)
      {
        throw new StorageManagabilityException("Cannot remove application that has been unregistered", "RemoveApplication", string.Empty, StorageFailure.UnregisteredApplication, string.Empty);
      }

      try
      {
        storageInternal.RemoveApplication(_sessionHandle);
      }
      catch (StorageManagabilityException exc)
      {
        throw new StorageManagabilityException(exc.Message, "RemoveApplication", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
      }
      _sessionHandle = null;
    }

    /// <summary>
    /// Builds a VendorApplication for every registered handle other than Handle, reading vendor and
    /// application names from storage and copying the enterprise from this application.
    /// </summary>
    public IVendorApplication[] VendorApps
    {
      get
      {
        bool foundSelf = false;
        uint[] registeredHandles;

        try
        {
          storageInternal.GetRegisteredApplications(_sessionHandle, out registeredHandles);
        }
        catch (StorageManagabilityException exc)
        {
          throw new StorageManagabilityException(exc.Message, "GetVendorApps", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
        }

        if (registeredHandles == null)
        {
          return null;
        }

        _vendorApps = new VendorApplication[registeredHandles.Length];

        // i walks registeredHandles and j is the next free slot; meeting Handle decrements j so
        // that the following j++ leaves it in place. Example: handles [A, self, B] fill slots 0
        // and 1 and leave slot 2 empty.
        int i = 0;
        int j = 0;
        while (i < registeredHandles.Length)
        {
          if (registeredHandles[i] == Handle)
          {
            foundSelf = true;
            j--;
          }
          else
          {
            string vendName;
            string appName;

            try
            {
              storageInternal.GetApplicationAttributes(_sessionHandle, registeredHandles[i], out vendName, out appName);
            }
            catch (StorageManagabilityException exc)
            {
              throw new StorageManagabilityException(exc.Message, "GetVendorApps", exc.MachineOrigin, exc.Failure, exc.Tip, exc.PT_STATUS);
            }

            Guid UUID = new Guid("00000000-0000-0000-0000-000000000000");

            // Each wrapper gets this session and MTU, so any block access through it uses the same
            // storage session.
            _vendorApps[j] = new VendorApplication(storageInternal, Enterprise, vendName, appName, UUID, registeredHandles[i], true, _sessionHandle, _MTU);
          }
          i++;
          j++;
        }

        //Compress out self from list if found
        if (foundSelf)
        {
          // A list holding only this application gives null; otherwise the copy keeps the first
          // Length - 1 slots, dropping the unused last one.
          if (registeredHandles.Length == 1)
          {
            _vendorApps = null;
            return null;
          }

          VendorApplication[] temp = new VendorApplication[registeredHandles.Length - 1];
          for (j = 0; j < registeredHandles.Length - 1; j++)
          {
            temp[j] = _vendorApps[j];
          }
          _vendorApps = temp;
        }

        // When Handle is not in the list, every slot was filled and the full array is returned.
        return _vendorApps;
      }
    }

    //20.0 API Addition
    public uint BytesAvailable { get; private set; }

    /// <summary>
    /// The base constructor accepts an empty enterprise, but this one requires all three names to
    /// be non-empty before storing the channel, MTU, session and byte count.
    /// </summary>
    internal StorageApplication(IStorageInternal
      _storageInternal, string enterprise, string vendor, string application, Guid uuid, uint handle, bool handleValid, UInt32 bytesAvailable, string sessionHandle, UInt32 MTU)
      : base(enterprise, vendor, application, uuid, handle, handleValid)
    {
      try
      {
        StorageHelper.CheckStringValue("enterprise", enterprise, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_ENTERPRISE_NAME);
        StorageHelper.CheckStringValue("vendor", vendor, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_VENDOR_NAME);
        StorageHelper.CheckStringValue("application", application, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_APPLICATION_NAME);
      }
      catch (StorageManagabilityException sme)
      {
        throw new StorageManagabilityException(sme.Message, "StorageApplication", _storageInternal.MachineAddress, sme.Failure, sme.Tip, sme.PT_STATUS);
      }
      _MTU = MTU;
      SessionHandle = sessionHandle;
      BytesAvailable = bytesAvailable;
      storageInternal = _storageInternal;
    }
  }
#pragma warning restore 1591
}
