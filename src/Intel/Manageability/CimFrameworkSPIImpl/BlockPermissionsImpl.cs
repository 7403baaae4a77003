/*
 * Represents one permission group on a storage block, identified on the device by a permissions
 * handle within a block handle. A group has a name, a permission value and up to MAXMEMBERS
 * members, kept in a fixed array with a count of the used leading slots. Changes to the name, the
 * permission or the membership reach the third-party data storage service only when the object was
 * created as owner and holds a session handle. Otherwise the setters and RemoveMember throw, while
 * AddNewMember records the member locally without a device call. Groups compare equal by
 * permissions handle.
 */
using System;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.Exceptions;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Storage;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    class BlockPermissionsImpl : IBlockPermissions
    {
        /// <summary>
        /// Capacity of the member array. AddNewMember rejects a ninth member, and RemoveMember
        /// rebuilds an array of this size.
        /// </summary>
        private const int MAXMEMBERS = 8;

        // Filter types for v1 storage 
        internal const uint ISVS_APPLICATION_NAME_FILTER = 0xfffffff0;
        /// <summary>
        /// These filter values are sent to the device in place of an application handle for vendor
        /// and other non-application members.
        /// </summary>
        internal const uint ISVS_VENDOR_NAME_FILTER = 0xfffffff1;

        private string _name;
        private PermissionEnum _permission;
        private PermissionGroupMember[] _members;
        private int _memberCount;
        private UInt32 _permissionsHandle;
        private uint _blockHandle;
        private AMT_ThirdPartyDataStorageService _dataStorageService;
        private string _sessionHandle;
        private bool _amOwner;

        internal UInt32 PermissionsHandle { get { return _permissionsHandle; } }

        /// denotes whether to update the AMT state or not -- waiting to commit
        internal void AddNewMember(PermissionGroupMember newMember, bool sendToAMT)
        {
            // A null member throws before the capacity check.
            if (newMember == null)
            {
                throw new ManageabilityException("AddMember: newMember parameter is null");
            }

            // At most MAXMEMBERS members fit.
            if (_memberCount < MAXMEMBERS)
            {

                // The service takes an array of members, and one value is sent per call.
                uint[] members = new uint[1];
                if (newMember.MemberType == PermissionGroupMemberType.Application)
                {
                    // An application member is identified on the device by its handle, so the
                    // handle must be marked valid.
                    if (!newMember.Application.HandleValid)
                    {
                        throw new ManageabilityException("AddMember: application handle is not marked as valid");
                    }
                    members[0] = newMember.Application.Handle;
                }
                else
                {
                    // A vendor member is sent as ISVS_VENDOR_NAME_FILTER and any other
                    // non-application member as ISVS_APPLICATION_NAME_FILTER; the same mapping is
                    // used in RemoveMember, so both must change together.
                    if (newMember.MemberType == PermissionGroupMemberType.Vendor)
                    {
                        members[0] = ISVS_VENDOR_NAME_FILTER;
                    }
                    else
                    {
                        members[0] = ISVS_APPLICATION_NAME_FILTER;
                    }
                }

                // With sendToAMT false, or on a non-owner object or one without a session, the
                // member is only recorded locally, and no device call is made.
                if (_amOwner && (_sessionHandle != null))
                {
                    if (sendToAMT)
                    {
                        PT_STATUS rslt = (PT_STATUS)_dataStorageService.AddPermissionsGroupMembers(_sessionHandle, _blockHandle, _permissionsHandle,
                            members);
                        if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                        {
                            throw new ManageabilityException("AddPermissionsGroupMembers failed: " + StatusCodes.ToString(rslt));
                        }
                    }
                }
                // The member is stored and counted only after the handle checks and the device call.
                _members[_memberCount++] = newMember;
            }
            else
            {
                // Rejects the ninth member with the max-limit status in the message, and leaves
                // the list unchanged.
                throw new ManageabilityException("AddMember: Member list for group " + this.Name + " is already full: " + StatusCodes.ToString(PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED));
            }
        }

        #region IBlockPermissions Members

        public PermissionEnum Permission
        {
            get
            {
                return _permission;
            }
            set
            {
                // Ownership is checked before the session. The cached value is updated only after
                // the device reports success.
                if (!_amOwner)
                {
                    throw new ManageabilityException("Cannot set permission value on permissions group: not owner");
                }

                if (_sessionHandle != null)
                {
                    PT_STATUS rslt = (PT_STATUS)_dataStorageService.SetPermissionsGroupPermissions(_sessionHandle, _blockHandle, _permissionsHandle, (uint)value);
                    if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        throw new ManageabilityException("SetPermissionsGroupPermissions failed: " + StatusCodes.ToString(rslt));
                    }
                    _permission = value;
                }
                else
                {
                    throw new ManageabilityException("Cannot change permission value of permission that you don't own");
                }
            }
        }

        public String Name
        {
            get
            {
                return _name;
            }
            set
            {
                // The name is checked before the ownership and session checks.
                StorageHelper.CheckStringValue("permission group name", value, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_PERMISSION_NAME);

                if (!_amOwner)
                {
                    throw new ManageabilityException("Cannot set the name on permissions group: not owner");
                }

                if (_sessionHandle != null)
                {
                    _name = value;
                    PT_STATUS rslt = (PT_STATUS)_dataStorageService.SetPermissionsGroupName(_sessionHandle, _blockHandle, _permissionsHandle, value);
                    if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        throw new ManageabilityException("SetPermissionsGroupName failed: " + StatusCodes.ToString(rslt));
                    }
                }
                else
                {
                    throw new ManageabilityException("Cannot change name of permission group that you don't own");
                }
            }
        }

        public PermissionGroupMember[] GroupMembers
        {
            // Returns the internal array of MAXMEMBERS slots. Only the first MemberCount entries
            // are filled, and the slots after them are null.
            get { return _members; }
        }

        public int MemberCount
        {
            get { return _memberCount; }
        }

        public void AddMember(PermissionGroupMember newMember)
        {
            // Always sends the member to the device, subject to the owner and session conditions
            // in AddNewMember.
            AddNewMember(newMember, true);
        }

        public void RemoveMember(PermissionGroupMember oldMember)
        {
            // Requires both ownership and a session. Removing a member always involves a device
            // call.
            if ((!_amOwner) || (_sessionHandle == null))
            {
                throw new ManageabilityException("RemoveMember: am not block owner");
            }

            uint[] members = new uint[1];
            // A null oldMember leaves members[0] at zero. The local list is then copied unchanged,
            // and the device call still goes out with that value.
            if (oldMember != null)
            {
                if (oldMember.MemberType == PermissionGroupMemberType.Application)
                {
                    if (!oldMember.Application.HandleValid)
                    {
                        throw new ManageabilityException("RemoveMember: application handle is not marked as valid");
                    }
                    members[0] = oldMember.Application.Handle;
                }
                else
                {
                    if (oldMember.MemberType == PermissionGroupMemberType.Vendor)
                    {
                        members[0] = ISVS_VENDOR_NAME_FILTER;
                    }
                    else
                    {
                        members[0] = ISVS_APPLICATION_NAME_FILTER;
                    }
                }
            }

            //HACK to control ordering of remove members 
            PermissionGroupMember[] newMembers = new PermissionGroupMember[MAXMEMBERS];
            int i = 0;
            int j = 0;
            // Compacts the list by dropping every entry whose Application and MemberType both
            // match oldMember. Example: [A, B, C] with B removed: A goes to slot 0 and j becomes
            // 1; at B, j goes down and back to 1; C goes to slot 1. The count ends at 2.
            while (i < _memberCount)
            {
                if (oldMember != null)
                {
                    if ((_members[i].Application == oldMember.Application) && (_members[i].MemberType == oldMember.MemberType))
                    {
                        j--;
                    }
                    else
                    {
                        newMembers[j] = _members[i];
                    }
                }
                else
                {
                    newMembers[j] = _members[i];
                }

                i++;
                j++;
            }
            // The local list is replaced before the device call, so it already lacks the member if
            // RemovePermissionsGroupMembers then fails and throws.
            _members = newMembers;
            // The count is set to the number of entries kept.
            _memberCount = j;
            //END HACK

            PT_STATUS rslt = (PT_STATUS)_dataStorageService.RemovePermissionsGroupMembers(_sessionHandle, _blockHandle, _permissionsHandle, members);
            if (rslt != PT_STATUS.PT_STATUS_SUCCESS)
            {
                throw new ManageabilityException("RemovePermissionsGroupMembers failed: " + StatusCodes.ToString(rslt));
            }
        }

        #endregion

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            BlockPermissionsImpl p = obj as BlockPermissionsImpl;
            if ((object)p == null)
                return false;

            // Equal exactly when the permissions handles match; name, permission and members are
            // ignored.
            return (this._permissionsHandle == p._permissionsHandle);
        }

        public static bool operator ==(BlockPermissionsImpl left, BlockPermissionsImpl right)
        {
            // A null left side is equal only to a null right side.
            if ((object)left == null)
                return (object)right == null;

            return left.Equals(right);
        }

        public static bool operator !=(BlockPermissionsImpl left, BlockPermissionsImpl right)
        {
            // Mirrors ==: a null left side is unequal to any non-null right side.
            if ((object)left == null)
                return (object)right != null;

            return !left.Equals(right);
        }

        internal BlockPermissionsImpl(String name, PermissionEnum perm, String sessionHandle, AMT_ThirdPartyDataStorageService dataStorageService, uint blockHandle, uint permissionsHandle, bool amOwner)
        {
            StorageHelper.CheckStringValue("name", name, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_PERMISSION_NAME);

            _dataStorageService = dataStorageService;
            _sessionHandle = sessionHandle;
            _blockHandle = blockHandle;
            _permissionsHandle = permissionsHandle;
            // The group starts with an empty member array of fixed capacity and a count of zero.
            _members = new PermissionGroupMember[MAXMEMBERS];
            _memberCount = 0;
            _permission = perm;
            _name = name;
            _amOwner = amOwner;
        }
    }
}
