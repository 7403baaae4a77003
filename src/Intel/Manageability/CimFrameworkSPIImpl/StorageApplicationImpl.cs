/** \ingroup Storage
 *  @{
 */

using System;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.Storage;
using Intel.Manageability.ErrorCodes;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    /** \class StorageApplicationImpl
	* \brief An implementation class for StorageApplicationImpl.
	*/
    internal class StorageApplicationImpl : ApplicationInfoImpl, IStorageApplication
    {
        /// <summary>
        /// Filled lazily by the VendorApps getter and then reused; it stays null whenever that
        /// getter returns null, so such a call is repeated the next time.
        /// </summary>
        private VendorApplicationImpl[] _vendorApps;
        private AMT_ThirdPartyDataStorageService _dataStorageService;
        /// <summary>
        /// Transfer unit size handed in by the constructor; it is passed unchanged to every
        /// BlockImpl and VendorApplicationImpl this class creates.
        /// </summary>
        private uint _MTU;
        /// <summary>
        /// Session returned by registration and passed to nearly every service call. Unregister and
        /// RemoveApplication set it to null, which ends the session for this object.
        /// </summary>
        private string _sessionHandle;

        /// <summary>
        /// Allocates a named block for this session, reads the write/erase limit, and wraps both in
        /// a new BlockImpl. The name is checked against MAX_BLOCK_NAME before any service call, so
        /// a bad name never reaches the service.
        /// </summary>
        public IBlock CreateBlock(string blockName, uint size, bool hidden)
        {
            // Argument checking
            StorageHelper.CheckStringValue("blockName", blockName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_BLOCK_NAME);

            uint blockHandle;
            // The service returns a raw status code, cast to PT_STATUS here; any value other than
            // success is turned into a ManageabilityException.
            PT_STATUS ret = (PT_STATUS)_dataStorageService.AllocateBlock(_sessionHandle, size, hidden, blockName, out blockHandle);
            if (ret != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("AllocateBlock failed: " + StatusCodes.ToString(ret));
            }

            uint writeEraseLimit;
            // The limit is read through its own service call after allocation. If this call fails,
            // the exception is thrown although the block from the previous call has already been
            // allocated.
            ret = (PT_STATUS)_dataStorageService.GetWriteEraseLimit(out writeEraseLimit);
            if (ret != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("GetWriteEraseLimit failed :" + StatusCodes.ToString(ret));
            }

            IBlock blockImpl = new BlockImpl(_dataStorageService, _sessionHandle, blockHandle, blockName, size, hidden, writeEraseLimit, null, this, _MTU, true);

            return blockImpl;
        }

        /// <summary>
        /// Frees the block on the service side. The argument is cast straight to BlockImpl, so an
        /// IBlock of another type throws InvalidCastException.
        /// </summary>
        public void RemoveBlock(IBlock theBlock)
        {
            BlockImpl theBlockImpl = (BlockImpl)theBlock;
            if (theBlockImpl.Removed == true)
            {
                throw new ManageabilityException("Cannot remove block that has already been removed");
            }

            // The flag is set before the service call, so it stays set even if DeallocateBlock
            // then fails, and a second call on the same block throws instead of retrying.
            theBlockImpl.Removed = true;

            PT_STATUS ret = (PT_STATUS)_dataStorageService.DeallocateBlock(_sessionHandle, theBlockImpl.BlockHandle);

            if (ret != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("DeallocateBlock failed: " + StatusCodes.ToString(ret));
            }
        }

        /// <summary>
        /// Rebuilds a BlockImpl for each block the service reports for this application. For each
        /// handle it reads the block attributes, the write/erase limit and the permission groups,
        /// so one failing call aborts the whole listing with an exception.
        /// </summary>
        public IBlock[] GetBlocks()
        {
            // First get a list of all the blocks and their handles
            uint[] handles;
            // Handle is the application handle from ApplicationInfoImpl, so only blocks owned by
            // this application are listed.
            PT_STATUS ret2 = (PT_STATUS)_dataStorageService.GetAllocatedBlocks(_sessionHandle, Handle, out handles);
            if (ret2 != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("GetAllocatedBlocks failed: " + StatusCodes.ToString(ret2));
            }

            if (handles == null)
            {
                // No handle array from the service gives null, not an empty array, so callers must
                // check for null.
                return null;
            }

            IBlock[] blocks = new IBlock[handles.Length];

            for (int x = 0; x < handles.Length; x++)
            {
                // Now, get the attributes of the block (name, size, hidden)
                bool hidden;
                uint size;
                string blockName;
                ret2 = (PT_STATUS)_dataStorageService.GetBlockAttributes(_sessionHandle, handles[x], out size, out hidden, out blockName);
                if (ret2 != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("GetBlockAttributes failed: " + StatusCodes.ToString(ret2));
                }

                // Get the WEarlimit (Block limit)
                uint writeEraseLimit;
                // The limit is asked without a block handle, so the same call is repeated for each
                // block.
                ret2 = (PT_STATUS)_dataStorageService.GetWriteEraseLimit(out writeEraseLimit);
                if (ret2 != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("GetWriteEraseLimit failed: " + StatusCodes.ToString(ret2));
                }

                // Get the permission attributes
                uint[] permGroups;
                ret2 = (PT_STATUS)_dataStorageService.GetPermissionsGroups(_sessionHandle, handles[x], out permGroups);
                if (ret2 != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("GetPermissionsGroups failed: " + StatusCodes.ToString(ret2));
                }

                BlockPermissionsImpl[] permissions = null;

                // Permissions can be empty. This is OK.
                if (permGroups != null)
                {
                    // One BlockPermissionsImpl is built per group handle, at the same index, so
                    // permissions[y] always matches permGroups[y].
                    permissions = new BlockPermissionsImpl[permGroups.Length];

                    for (int y = 0; y < permGroups.Length; y++)
                    {
                        // Get the attributes for each PermissionGroup
                        // Get the GroupName string and PermissionAttribute
                        string groupName;
                        UInt32 theAttribute;
                        ret2 = (PT_STATUS)_dataStorageService.GetPermissionsGroupAttributes(
                            _sessionHandle,
                            handles[x],
                            permGroups[y],
                            out groupName,
                            out theAttribute);
                        if (ret2 != PT_STATUS.PT_STATUS_SUCCESS)
                        {
                            throw new ManageabilityException("GetPermissionGroupAttributes failed: " + StatusCodes.ToString(ret2));
                        }

                        // The raw attribute is cast without a range check, so a value outside
                        // PermissionEnum is passed on unchanged.
                        PermissionEnum attr = (PermissionEnum)theAttribute;
                        permissions[y] = StorageHelper.MakePermGroup(
                            groupName,
                            attr,
                            permGroups[y],
                            true,
                            _sessionHandle,
                            _dataStorageService,
                            handles[x] );
                    }
                }

                blocks[x] = new BlockImpl(_dataStorageService, _sessionHandle, handles[x], blockName, size, hidden, writeEraseLimit, permissions, this, _MTU, true);
            }

            return blocks;
        }

        /// <summary>
        /// Can be called more than once: with no session it does nothing. The session is cleared
        /// only after the service reports success, so a failed call can be retried.
        /// </summary>
        public void Unregister()
        {
            if (_sessionHandle != null)
            {
                PT_STATUS ret = (PT_STATUS)_dataStorageService.UnregisterApplication(_sessionHandle);
                if (ret != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("UnregisterApplication failed: " + StatusCodes.ToString(ret));
                }
                _sessionHandle = null;
            }
        }

        /// <summary>
        /// Unlike Unregister, it throws when there is no session, because the service call needs
        /// one. On success the session is cleared, so Unregister afterwards does nothing.
        /// </summary>
        public void RemoveApplication()
        {
            if (_sessionHandle == null)
            {
                throw new ManageabilityException("Cannot remove application that has been unregistered");
            }

            PT_STATUS ret = (PT_STATUS)_dataStorageService.RemoveApplication(_sessionHandle);
            if (ret != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("RemoveApplication failed: " + StatusCodes.ToString(ret));
            }
            _sessionHandle = null;
        }


        /// <summary>
        /// Lists the other applications registered with the service, leaving out this one, and
        /// caches the result.
        /// </summary>
        public IVendorApplication[] VendorApps
        {
            get
            {
                bool foundMyApp = false;

                // Only perform the function if it hasn't been called before
                if (_vendorApps == null)
                {
                    uint[] handles;

                    PT_STATUS ret2 = (PT_STATUS)_dataStorageService.GetRegisteredApplications(_sessionHandle, out handles);
                    if (ret2 != PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        throw new ManageabilityException("GetRegisteredApplication failed: " + StatusCodes.ToString(ret2));
                    }

                    if (handles == null)
                    {
                        return null;
                    }


                    // Sized for every handle; if this application's own handle is in the list, one
                    // slot at the end stays empty and is cut off below.
                    _vendorApps = new VendorApplicationImpl[handles.Length];

                    // The index of the vendor app's array
                    int i = 0;

                    // i is the next free slot. When the own handle is met, i-- followed by the i++
                    // at the bottom leaves i unchanged. Example: handles [A, own, B] puts A in
                    // slot 0 and B in slot 1, and slot 2 stays null.
                    for (int x = 0; x < handles.Length; x++)
                    {
                        if (handles[x] == Handle)
                        {
                            foundMyApp = true;
                            i--;
                        }
                        else
                        {
                            string vendorName, appName;

                            // Get the attributes of all applications except for ours
                            ret2 = (PT_STATUS)_dataStorageService.GetApplicationAttributes(_sessionHandle, handles[x], out vendorName, out appName);
                            if (ret2 != PT_STATUS.PT_STATUS_SUCCESS)
                            {
                                throw new ManageabilityException("GetApplicationAttributes failed: " + StatusCodes.ToString(ret2));
                            }

                            Guid uuid = new Guid("00000000-0000-0000-0000-000000000000");

                            _vendorApps[i] = new VendorApplicationImpl(
                                    _dataStorageService,
                                    Enterprise,
                                    vendorName,
                                    appName,
                                    uuid,
                                    handles[x],
                                    true,
                                    _sessionHandle,
                                    _MTU);
                        }
                        i++;
                    }

                    // If this app is found in the list of applicaitons
                    // (which it usually is), then we need to resize the array
                    // since the myApps element is null.
                    if (foundMyApp == true)
                    {
                        // Special case
                        if (handles.Length == 1)
                        {
                            // The only registered application is this one, so there are no others;
                            // the cache is left null and the service is queried again next time.
                            _vendorApps = null;
                            return null;
                        }

                        // Copies the first Length-1 slots, which hold every entry because the own
                        // handle was skipped and left the last slot empty.
                        VendorApplicationImpl[] resizedArray = new VendorApplicationImpl[handles.Length - 1];

                        for (int x = 0; x < (handles.Length - 1); x++)
                        {
                            resizedArray[x] = _vendorApps[x];
                        }
                        _vendorApps = resizedArray;
                    }
                }
                return _vendorApps;
            }
        }

        public uint BytesAvailable
        {
            get;
            private set;
        }

        /// <summary>
        /// The base constructor runs before the string checks, so invalid names throw after the
        /// base object is built. All three names must be non-empty and fit within
        /// MTU_MAX_CHARS_MINUS_NULL.
        /// </summary>
        internal StorageApplicationImpl( 
                                string enterprise, 
                                string vendor, 
                                string application, 
                                Guid uuid, 
                                uint handle, 
                                bool handleValid, 
                                uint bytesAvailable, 
                                string sessionHandle, 
                                uint MTU, 
                                AMT_ThirdPartyDataStorageService dataStorageService) :
            base(enterprise, vendor, application, uuid, handle, handleValid)
        {
            // Argument checking
            StorageHelper.CheckStringValue("enterprise", enterprise, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MTU_MAX_CHARS_MINUS_NULL);
            StorageHelper.CheckStringValue("vendor", vendor, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MTU_MAX_CHARS_MINUS_NULL);
            StorageHelper.CheckStringValue("application", application, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MTU_MAX_CHARS_MINUS_NULL);

            _MTU = MTU;
            _dataStorageService = dataStorageService;
            _sessionHandle = sessionHandle;

            // Taken from the caller when the object is built and never updated here, so it does
            // not change after CreateBlock or RemoveBlock.
            BytesAvailable = bytesAvailable;
        }
    }
}
