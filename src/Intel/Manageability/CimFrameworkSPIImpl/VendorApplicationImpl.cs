/*
 * An application identity that also carries a storage service, a session handle and an MTU, so
 * that it can list the blocks allocated to it. GetBlocks asks the service for the block handles
 * under this application's Handle. For each block it fetches the block's attributes, the
 * write/erase limit and the block's permission groups. It wraps each block in an
 * AccessableBlockImpl built as not-owner, with this object as owner. Any non-success status throws
 * and abandons the listing.
 */
using System;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Exceptions;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Storage;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    class VendorApplicationImpl : ApplicationInfoImpl, IVendorApplication
    {
        private AMT_ThirdPartyDataStorageService _dataStorageService;
        /// <summary>
        /// Passed on to every block that GetBlocks creates, so reads and writes on those blocks are
        /// split into frames of this size.
        /// </summary>
        private uint _MTU;
        protected String _sessionHandle;

        #region IVendorApplication members

        public IAccessableBlock[] GetBlocks()
        {
            uint[] blocksArray;
            // Uses the inherited Handle without checking HandleValid.
            PT_STATUS rslt = (PT_STATUS)_dataStorageService.GetAllocatedBlocks(_sessionHandle, Handle, out blocksArray);
            if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("GetAllocatedBlocks failed: " + StatusCodes.ToString(rslt));
            }

            // A null handle array from the service makes GetBlocks return null, not an empty
            // array.
            if (blocksArray == null)
            {
                return null;
            }

            IAccessableBlock[] blocks = new IAccessableBlock[blocksArray.Length];

            for (int i = 0; i < blocksArray.Length; i++)
            {
                // get the block attributes
                // hiddenFlag
                // byteCount, blockName
                bool hiddenFlag;
                uint byteCount;
                string blockName;
                // Block size, visibility and name come from one call per block.
                rslt = (PT_STATUS)_dataStorageService.GetBlockAttributes(_sessionHandle, blocksArray[i], out byteCount, out hiddenFlag, out blockName);
                if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("GetBlockAttributes failed: " + StatusCodes.ToString(rslt));
                }

                // get the write erase limit
                UInt32 writeEraseLimit;
                // This call has no block or session argument, and it is made again for each block.
                rslt = (PT_STATUS)_dataStorageService.GetWriteEraseLimit(out writeEraseLimit);
                if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("GetWriteEraseLimit failed: " + StatusCodes.ToString(rslt));
                }

                uint[] groupsArray;
                rslt = (PT_STATUS)_dataStorageService.GetPermissionsGroups(_sessionHandle, blocksArray[i], out groupsArray);
                if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ManageabilityException("GetPermissionsGroups failed: " + StatusCodes.ToString(rslt));
                }

                BlockPermissionsImpl[] groups = null;

                // A null group array leaves groups null, and the block is then built without
                // permission groups.
                if (groupsArray != null)
                {
                    groups = new BlockPermissionsImpl[groupsArray.Length];
                    for (int j = 0; j < groupsArray.Length; j++)
                    {
                        string permGroupName;
                        PermissionEnum permGroupAttr;
                        UInt32 unsignedPermGroupAttr;

                        rslt = (PT_STATUS)_dataStorageService.GetPermissionsGroupAttributes(_sessionHandle, blocksArray[i], groupsArray[j], out permGroupName, out unsignedPermGroupAttr);

                        if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                        {
                            throw new ManageabilityException("GetPermissionGroupAttributes failed: " + StatusCodes.ToString(rslt));
                        }

                        // The raw numeric attribute is cast directly to PermissionEnum.
                        permGroupAttr = (PermissionEnum)unsignedPermGroupAttr;

                        // Each group object is tied to this block's handle and to the session and
                        // service.
                        BlockPermissionsImpl p = StorageHelper.MakePermGroup(permGroupName, permGroupAttr, groupsArray[j], false, _sessionHandle, _dataStorageService, blocksArray[i]);

                        groups[j] = p;
                    }
                }

                // Blocks built here have amOwner false, so setting Name or Hidden on them throws.
                // The uint byte count widens to the block's 64-bit size.
                blocks[i] = new AccessableBlockImpl(_dataStorageService, _sessionHandle, blocksArray[i], blockName, byteCount, hiddenFlag, writeEraseLimit, groups, this, _MTU, false);
            }

            return blocks;
        }

        #endregion

        /// <summary>
        /// The identity fields go to the base constructor. This constructor adds the storage
        /// service, the session handle and the MTU.
        /// </summary>
        internal VendorApplicationImpl(AMT_ThirdPartyDataStorageService dataStorageService, String enterprise, String vendor, String application, Guid uuid, UInt32 handle, bool handleValid, String sessionHandle, UInt32 MTU)
            : base(enterprise, vendor, application, uuid, handle, handleValid)
        {
            // Repeats the base constructor's string checks, which run again after it.
            StorageHelper.CheckStringValue("enterprise", enterprise, StorageHelper.CheckString.EmptyAllowed, StorageHelper.MAX_ENTERPRISE_NAME);
            StorageHelper.CheckStringValue("vendor", vendor, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_VENDOR_NAME);
            StorageHelper.CheckStringValue("application", application, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_APPLICATION_NAME);

            this._dataStorageService = dataStorageService;
            this._MTU = MTU;

            _sessionHandle = sessionHandle;
        }
    }
}
