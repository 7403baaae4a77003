using System;

using Intel.Management.Wsman;

using Intel.Manageability.Exceptions;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Impl;
using Intel.Manageability.Utils;

namespace Intel.Manageability.Storage
{
    /// <summary>
    /// Represents a permissions group member.
    /// Either an application, a vendor or an enterprise can be a member
    /// </summary>
    [Obsolete("PermissionGroupMember class has been deprecated.")]
    public class PermissionGroupMember
    {
        /// <summary>
        /// Indicates whether the member is an application, vendor or enterprise.
        /// </summary>
        public PermissionGroupMemberType MemberType
        {
            get;
            internal set;
        }

        /// <summary>
        /// Type of the Application.
        /// </summary>
        /// <remarks> Only valid if <value>MemberType</value> is application</remarks>
        public IApplicationInfo Application
        {
            get;
            internal set;
        }

        /// <summary>   
        /// Ctor.   
        /// </summary>  
        /// <param name="type">The type of the Storage Permission GroupMember</param>   
        /// <param name="app">Application (if type specifies that permissions group member is an application)</param>   
        /// <exception cref="ManageabilityIllegalInputException">If the parameters in the constructor are invalid<list type="">
        ///     <item><description>If type is not application but app is not null</description></item>
        ///     <item><description>If type is application but app is null</description></item>
        ///     </list>
        ///     </exception>
        public PermissionGroupMember(
            PermissionGroupMemberType type,
            IApplicationInfo app
            )
        {
            // Both properties are assigned before validation. On invalid input the constructor
            // throws, so the partly built object never reaches the caller.
            MemberType = type;
            Application = app;
            // An Application member must carry application information, and the name-filter member
            // types must not.
            if (type != PermissionGroupMemberType.Application && app != null)
            {
                throw new ManageabilityIllegalInputException("PermissionGroupMemberType is " + type.ToString() + " but application is non-null");
            }
            if (type == PermissionGroupMemberType.Application && app == null)
            {
                throw new ManageabilityIllegalInputException("PermissionGroupMemberType is " + type.ToString() + " but application is null");
            }
        }
    }

    /// <summary>
    /// Exception thrown when a Storage Manageability operation encounters an unrecoverable error
    /// </summary>
    [Obsolete("StorageManagabilityException class has been deprecated.")]
    public class StorageManagabilityException : ManageabilityException<StorageFailure>
    {

        /// <summary>
        /// Exception constructor
        /// </summary>
        /// <param name="s">Exception message</param>
        /// <param name="source">Source where the exception is occurring</param>
        /// <param name="machineOrigin">Address (unknown in the CLS wrapper level)</param>
        /// <param name="failure">StorageFailure indicating the stereotype of the failure</param>
        /// <param name="tip">Tip string explaining possible causes and solutions to the failure</param>
        /// <param name="ptStatus">The PTStatus</param>
        /// <param name="inner">Inner exception.</param>
        public StorageManagabilityException(string s, string source, string machineOrigin, StorageFailure failure, string tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// Exception constructor
        /// </summary>
        /// <param name="s">Exception message</param>
        /// <param name="source">Source where the exception is occurring</param>
        /// <param name="machineOrigin">Address (unknown in the CLS wrapper level)</param>
        /// <param name="failure">StorageFailure indicating the stereotype of the failure</param>
        /// <param name="tip">Tip string explaining possible causes and solutions to the failure</param>
        /// <param name="ptStatus">The PTStatus</param>
        public StorageManagabilityException(string s, string source, string machineOrigin, StorageFailure failure, string tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// Exception constructor
        /// </summary>
        /// <param name="s">Exception message</param>
        /// <param name="source">Source where the exception is occurring</param>
        /// <param name="machineOrigin">Address (unknown in the CLS wrapper level)</param>
        /// <param name="failure">StorageFailure indicating the stereotype of the failure</param>
        /// <param name="tip">Tip string explaining possible causes and solutions to the failure</param>
        public StorageManagabilityException(string s, string source, string machineOrigin, StorageFailure failure, string tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }

        /// <summary>
        /// Exception constructor
        /// </summary>
        /// <param name="s">Exception message</param>
        /// <param name="source">Source where the exception is occurring</param>
        /// <param name="machineOrigin">Address (unknown in the CLS wrapper level)</param>
        /// <param name="failure">StorageFailure indicating the stereotype of the failure</param>
        /// <param name="tip">Tip string explaining possible causes and solutions to the failure</param>
        /// <param name="inner">Inner exception.</param>
        public StorageManagabilityException(string s, string source, string machineOrigin, StorageFailure failure, string tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }

    /// <summary>
    /// IStorage interface implementation
    /// </summary>
    [Obsolete("StorageManager class has been deprecated.")]
    internal class StorageManager : BaseImpl, IStorage
    {
        private IStorageInternal storageInternal;
        private AMTInstanceManager amt;
        private UInt32 _mtu;

        private const string AMT_VERSION_3_2 = "3.2";

        #region public Members
        /// <summary>
        /// This is where the StorageImplementation gets initialized on startup. 
        /// </summary>
        /// <param name="amtInstanceManager">AMT instance manager</param>
        /// <remarks> Sets <value>_mtu</value> to the MTU value reported by the storage service.</remarks>
        public StorageManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            amt = amtInstanceManager;
            // The version check must come before GetMTU, because storageInternal is only created
            // for versions 3.2 and later. On older versions the constructor throws and no storage
            // object exists.
            if (Utils.Utils.CompareVersions(Version, AMT_VERSION_3_2) >= 0)
            {
                storageInternal = new StorageWSMAN(amt);
            }
            else
            {
                throw new StorageManagabilityException("Storage feature is not supported in Intel AMT versions lower than 3.2", "StorageManager", MachineAddress, StorageFailure.NotSupported, "HLAPI does not support the storage feature Intel AMT versions lower than 3.2");
            }

            _mtu = storageInternal.GetMTU();
        }

        #region IStorage Members

        /// <summary>
        /// Gets the MTU of this machine.   
        /// </summary>  
        /// <returns>MTU of the machine or zero if not determined </returns>
        public UInt32 MTU
        {
            get { return _mtu; }
        }

        /// <summary>
        /// Registers an application with the storage service and opens a new session.
        /// </summary>  
        /// <exception cref="StorageManagabilityException">Thrown$ if method cannot complete</exception>
        public IStorageApplication RegisterApplication(
            string enterpriseName,
            string vendorName,
            string appName,
            Guid uuid
            )
        {
            // Names are checked before any device call: each must be non-empty and at most 64
            // characters. Validation failures are rethrown with this method as the source and the
            // local machine address.
            string sessionHandleString; UInt32 applicationHandle, bytesAvailable;

            try
            {
                StorageHelper.CheckStringValue("enterpriseName", enterpriseName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_ENTERPRISE_NAME);
                StorageHelper.CheckStringValue("vendorName", vendorName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_VENDOR_NAME);
                StorageHelper.CheckStringValue("appName", appName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_APPLICATION_NAME);
            }
            catch (StorageManagabilityException e)
            {
                throw new StorageManagabilityException(e.Message, "RegisterApplication", MachineAddress, e.Failure, e.Tip, e.PT_STATUS);
            }


            try
            {
                storageInternal.RegisterApplication(uuid, vendorName, appName, enterpriseName,
                    out sessionHandleString, out applicationHandle, out bytesAvailable);
            }
            catch (StorageManagabilityException e)
            {
                // Device failures keep the machine origin reported by the lower layer, while only
                // the source is replaced.
                throw new StorageManagabilityException(e.Message, "RegisterApplication", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS);
            }

            return new StorageApplication(
                storageInternal,
                enterpriseName,
                vendorName,
                appName,
                uuid,
                applicationHandle,
                true,
                bytesAvailable,
                sessionHandleString,
                _mtu);
        }

        /// <summary>
        /// Creates an application object for an already open session.
        /// </summary>  
        /// <exception cref="StorageManagabilityException">Thrown$ if method cannot complete</exception>
        public IStorageApplication RegisterApplication(
            string enterpriseName,
            string vendorName,
            string appName,
            Guid uuid,
            String sessionHandle
            )
        {
            UInt32 applicationHandle, bytesAvailable;

            try
            {
                StorageHelper.CheckStringValue("enterpriseName", enterpriseName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_ENTERPRISE_NAME);
                StorageHelper.CheckStringValue("vendorName", vendorName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_VENDOR_NAME);
                StorageHelper.CheckStringValue("appName", appName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_APPLICATION_NAME);
                // The session handle is limited to 32 characters. The application handle and free
                // byte count are queried from the existing session rather than by registering
                // again.
                StorageHelper.CheckStringValue("sessionHandle", sessionHandle, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_SESSION_HANDLE);
            }
            catch (StorageManagabilityException e)
            {
                throw new StorageManagabilityException(e.Message, "RegisterApplication", MachineAddress, e.Failure, e.Tip, e.PT_STATUS);
            }

            applicationHandle = storageInternal.GetCurrentApplicationHandle(sessionHandle);
            bytesAvailable = storageInternal.GetBytesAvailable(sessionHandle);

            return new StorageApplication(
                storageInternal,
                enterpriseName,
                vendorName,
                appName,
                uuid,
                applicationHandle,
                true,
                bytesAvailable,
                sessionHandle,
                _mtu);
        }

        /// <summary>
        /// Creates an application information object.
        /// </summary>   
        /// <returns>The application information</returns>
        public IApplicationInfo CreateApplication(
            string enterpriseName,
            string vendorName,
            string appName,
            Guid uuid,
            UInt32 handle,
            bool handleIsvalid)
        {
            try
            {
                // Unlike RegisterApplication, an empty enterprise name is accepted here; vendor
                // and application names must still be non-empty. No device call is made.
                StorageHelper.CheckStringValue("enterpriseName", enterpriseName, StorageHelper.CheckString.EmptyAllowed, StorageHelper.MAX_ENTERPRISE_NAME);
                StorageHelper.CheckStringValue("vendorName", vendorName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_VENDOR_NAME);
                StorageHelper.CheckStringValue("appName", appName, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_APPLICATION_NAME);
            }
            catch (StorageManagabilityException e)
            {
                throw new StorageManagabilityException(e.Message, "CreateApplication", MachineAddress, e.Failure, e.Tip, e.PT_STATUS);
            }

            return new ApplicationInfo(
                enterpriseName,
                vendorName,
                appName,
                uuid,
                handle,
                handleIsvalid);
        }

        #endregion
        #endregion
    }

    ///<summary>
    /// A set of permissions groups and their members
    /// </summary>  
    [Obsolete("BlockPermissions class has been deprecated.")]
    internal class BlockPermissions : IBlockPermissions
    {
        private String _name;
        private PermissionEnum _permission;
        private PermissionGroupMember[] _members;
        private Int32 _memberCount;
        private UInt32 _permissionsHandle;
        private UInt32 _blockHandle;
        private IStorageInternal storageInternal;
        private String _sessionHandle;
        private bool _amOwner;

        /// <summary>
        /// Capacity of the member array. AddNewMember admits a member only while _memberCount + 1
        /// &lt; 8, so at most 7 members are held.
        /// </summary>
        private const Int32 MAXMEMBERS = 8;
        /// <summary>
        /// Reserved handles sent in place of an application handle, for name-filter members
        /// (0xFFFFFFF0) and for vendor members (0xFFFFFFF1).
        /// </summary>
        internal const UInt32 ISVS_APPLICATION_NAME_FILTER = 0xFFFFFFF0; // Application name filter
        internal const UInt32 ISVS_VENDOR_NAME_FILTER = 0xFFFFFFF1; // Vendor name filter

        internal UInt32 PermissionsHandle
        {
            get { return _permissionsHandle; }
        }

        internal void AddNewMember(
            PermissionGroupMember newMember,
            Boolean sendToAMT
            )
        {
            if (newMember == null)
            {
                throw new StorageManagabilityException("AddMember: newMember parameter is null", "AddNewMember", String.Empty, StorageFailure.InvalidParameter, String.Empty);
            }

            // The member is stored locally only after registration and the send succeed.
            if (_memberCount + 1 < MAXMEMBERS) // already two allocated to complement
            {
                UInt32[] applicationHandles = new UInt32[1];

                if (newMember.MemberType == PermissionGroupMemberType.Application)
                {
                    // This is an application 
                    if (newMember.Application.HandleValid == false)
                    {
                        // No valid handle; must register
                        String tmpSessionHandle;
                        UInt32 applicationHandle, bytesAvailable;
                        // An application with no valid handle is registered here only to get its
                        // handle; the group keeps its own session for all later calls.
                        storageInternal.RegisterApplication(
                            newMember.Application.UUID,
                            newMember.Application.Vendor,
                            newMember.Application.Application,
                            newMember.Application.Enterprise,
                            out tmpSessionHandle,
                            out applicationHandle,
                            out bytesAvailable
                            );
                        storageInternal.UnregisterApplication(tmpSessionHandle);
                        applicationHandles[0] = applicationHandle;
                    }
                    else
                    {
                        applicationHandles[0] = newMember.Application.Handle;
                    }
                }
                else if (newMember.MemberType == PermissionGroupMemberType.Application_Name_Filter)
                {
                    applicationHandles[0] = ISVS_APPLICATION_NAME_FILTER;
                }
                else
                {
                    applicationHandles[0] = ISVS_VENDOR_NAME_FILTER;
                }

                // Members are only pushed to the device by the owner, with a session, and when
                // asked. Otherwise the change stays local, which is how existing members are
                // loaded without being sent again.
                if (_amOwner && _sessionHandle != null && sendToAMT)
                {
                    try
                    {
                        storageInternal.AddPermissionsGroupMembers(
                            _sessionHandle,
                            _blockHandle,
                            _permissionsHandle,
                            applicationHandles);
                    }
                    catch (StorageManagabilityException e)
                    {
                        throw new StorageManagabilityException(e.Message, "AddNewMember", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS);
                    }
                }
                _members[_memberCount++] = newMember;
            }
            else
            {
                throw new StorageManagabilityException("AddMember: Member list for group " + Name + " is already full: " + StatusCodes.ToString(PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED),
                                                       "AddNewMember", String.Empty, StorageFailure.MaxLimitReached, String.Empty);
            }
        }

        /// <summary>   
        /// Value indicating allowed actions for the permissions group upon this instance of a storage block.   
        /// </summary>  
        /// <exception cref="ManageabilityException">Thrown$ if method cannot complete</exception>
        public PermissionEnum Permission
        {
            get { return _permission; }
            set
            {
                // The new value is stored before the owner and session checks, so it stays set
                // locally even when the setter then throws.
                _permission = value;
                if (_amOwner == false)
                {
                    throw new StorageManagabilityException("Cannot set permission value on permissions group: not owner",
                                                           "SetPermission", String.Empty, StorageFailure.InvalidOwner, String.Empty);
                }
                if (_sessionHandle != null)
                {
                    try
                    {
                        storageInternal.SetPermissionsGroupPermissions(_sessionHandle, _blockHandle, PermissionsHandle, (UInt32)value);
                    }
                    catch (StorageManagabilityException e)
                    {
                        throw new StorageManagabilityException(e.Message, "SetPermission", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS);
                    }
                }
                else
                {
                    throw new StorageManagabilityException("Cannot change permission value of permission that you don't own",
                                                           "SetPermission", String.Empty, StorageFailure.InvalidOwner, String.Empty);
                }
            }
        }

        /// <summary>
        /// Value indicating the name of the Permission Group that is unique within a given <see cref="BlockPermissions"/>   
        /// </summary> 
        /// <exception cref="ManageabilityException">Thrown$ if method cannot complete</exception> 
        /// <exception cref="Storage.StorageManagabilityException"> if <value>value</value> is null or larger than 16 in size</exception>
        public String Name
        {
            get { return _name; }
            set
            {
                try
                {
                    // Group names are limited to 16 characters and must be non-empty. This check
                    // runs before the ownership checks, and the value is stored only once a
                    // session exists.
                    StorageHelper.CheckStringValue("permission group name", value, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_PERMISSION_NAME);
                }
                catch (StorageManagabilityException e)
                {
                    throw new StorageManagabilityException(e.Message, "SetName", storageInternal.MachineAddress, e.Failure, e.Tip, e.PT_STATUS);
                }
                if (_amOwner == false)
                {
                    throw new StorageManagabilityException("Cannot set the name on permissions group: not owner",
                                                           "SetName", String.Empty, StorageFailure.InvalidOwner, String.Empty);
                }
                if (_sessionHandle != null)
                {
                    _name = value;
                    try
                    {
                        storageInternal.SetPermissionsGroupName(_sessionHandle, _blockHandle, _permissionsHandle, _name);
                    }
                    catch (StorageManagabilityException e)
                    {
                        throw new StorageManagabilityException(e.Message, "SetName", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS);
                    }
                }
                else
                {
                    throw new StorageManagabilityException("Cannot change name of permission group that you don't own",
                                                           "SetName", String.Empty, StorageFailure.InvalidOwner, String.Empty);
                }
            }
        }

        /// <summary>    
        /// Read only list of the collection of group members
        /// </summary>  
        public PermissionGroupMember[] GroupMembers
        {
            // The full backing array of 8 slots is returned. Only the first MemberCount entries
            // are set, and callers can modify the array.
            get { return _members; }
        }

        /// <summary>
        /// Number of members in GroupMembers
        /// </summary> 
        public Int32 MemberCount
        {
            get { return _memberCount; }
        }

        /// <summary>    
        /// Add a permissions group member to this instance of a storage block.
        /// </summary>    
        /// <param name="newMember">The new member to add to the permissions group</param>
        /// <exception cref="ManageabilityIllegalInputException">If <paramref name="newMember"/> is null</exception>
        /// <exception cref="ManageabilityException">Thrown$ if method cannot complete</exception>
        public void AddMember(PermissionGroupMember newMember)
        {
            AddNewMember(newMember, true);
        }

        /// <summary>    
        /// Remove a permissions group member from this instance of a storage block.  
        /// </summary> 
        /// <param name="oldMember">The old member to remove from the permissions group</param> 
        /// <exception cref="ManageabilityIllegalInputException">If <paramref name="oldMember"/> does not exist in the current permissions group member list</exception>
        /// <exception cref="ManageabilityException">Thrown$ if method cannot complete</exception>
        public void RemoveMember(PermissionGroupMember oldMember)
        {
            // Removing a member requires ownership and an open session, even for purely local
            // bookkeeping.
            if (!_amOwner || _sessionHandle == null)
            {
                throw new StorageManagabilityException("RemoveMember: not block owner", "RemoveMember", String.Empty, StorageFailure.InvalidOwner, String.Empty);
            }

            // A null oldMember leaves the handle at 0. The loop then copies nothing, so the local
            // list becomes empty.
            UInt32[] applicationHandles = new UInt32[1];
            if (oldMember != null)
            {
                if (oldMember.MemberType == PermissionGroupMemberType.Application)
                {
                    if (oldMember.Application.HandleValid == false)
                    {
                        throw new StorageManagabilityException("RemoveMember: application handle is not marked as valid", "RemoveMember", String.Empty, StorageFailure.InvalidHandle, String.Empty);
                    }
                    applicationHandles[0] = oldMember.Application.Handle;
                }
                else if (oldMember.MemberType == PermissionGroupMemberType.Application_Name_Filter)
                {
                    applicationHandles[0] = ISVS_APPLICATION_NAME_FILTER;
                }
                else
                {
                    applicationHandles[0] = ISVS_VENDOR_NAME_FILTER;
                }
            }

            PermissionGroupMember[] tempMemberList = new PermissionGroupMember[MAXMEMBERS];
            Int32 index = 0, index2 = 0;
            // The list is compacted by copying every kept entry down. Applications are compared by
            // reference together with the member type, so an equal but distinct application object
            // does not match.
            while (index < _memberCount) // In local list
            {
                if (oldMember != null) // And we're not removing them all
                {
                    if ((_members[index].Application == oldMember.Application) &&
                        (_members[index].MemberType == oldMember.MemberType)
                        ) // And this is the one we're removing
                    {
                        index2--;
                    }
                    else
                    {
                        tempMemberList[index2] = _members[index];
                    }
                }
                index++;
                index2++;
            }
            _members = tempMemberList;
            // index2 counts the kept entries; removing them all (null) leaves none.
            _memberCount = oldMember == null ? 0 : index2;

            try
            {
                // The device call comes after the local list has been changed. If the call fails,
                // the local removal stays in effect.
                storageInternal.RemovePermissionsGroupMembers(_sessionHandle, _blockHandle, _permissionsHandle, applicationHandles);
            }
            catch (StorageManagabilityException e)
            {
                throw new StorageManagabilityException(e.Message, "RemoveMember", e.MachineOrigin, e.Failure, e.Tip, e.PT_STATUS);
            }
        }

        /// <summary>    
        /// Get hash code for this set of permissions
        /// </summary>  
        public override Int32 GetHashCode()
        {
            // Equality uses only the permissions handle, but the hash code is the default one
            // based on object identity. Two equal instances can therefore hash differently, so
            // keyed collections will not treat them as the same key.
            return base.GetHashCode();
        }

        /// <summary>
        /// Return whether a given parameter is equal to this block permissions object
        /// </summary>
        /// <param name="obj">Parameter to be compared</param>
        /// <returns><c>true</c> if the two objects are equal</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            BlockPermissions that = obj as BlockPermissions;
            if ((object)that == null)
            {
                return false;
            }
            return (_permissionsHandle == that._permissionsHandle);
        }

        /// <summary>    
        /// Equality test   
        /// </summary>  
        /// <param name="left">left side of test   </param>
        /// <param name="right">right side of test   </param>
        /// <returns>True if both sides are equal</returns>
        public static Boolean operator ==(BlockPermissions left, BlockPermissions right)
        {
            // A null left side is equal only to a null right side.
            if ((object)left == null)
                return (object)right == null;
            return left.Equals(right);
        }

        /// <summary>   
        /// Non-equality test   
        /// </summary>  
        /// <param name="left">left side of test</param>
        /// <param name="right">right side of test</param>
        /// <returns>True if the sides are not equal</returns>
        public static Boolean operator !=(BlockPermissions left, BlockPermissions right)
        {
            if ((object)left == null)
                return (object)right != null;
            return !(left.Equals(right));
        }

        internal BlockPermissions(
            String name,
            PermissionEnum perm,
            String sessionHandle,
            IStorageInternal storageInternal,
            UInt32 blockHandle,
            UInt32 permissionsHandle,
            Boolean amOwner
            )
        {
            try
            {
                // The name is validated before any field is set. storageInternal must be non-null,
                // because its MachineAddress is read when the check fails.
                StorageHelper.CheckStringValue("name", name, StorageHelper.CheckString.EmptyNotAllowed, StorageHelper.MAX_PERMISSION_NAME);
            }
            catch (StorageManagabilityException e)
            {
                throw new StorageManagabilityException(e.Message, "BlockPermissions", storageInternal.MachineAddress, e.Failure, e.Tip, e.PT_STATUS);
            }

            _sessionHandle = sessionHandle;
            this.storageInternal = storageInternal;
            _blockHandle = blockHandle;
            _permissionsHandle = permissionsHandle;
            _members = new PermissionGroupMember[MAXMEMBERS];
            _memberCount = 0;
            _permission = perm;
            _name = name;
            _amOwner = amOwner;
        }
    }
}
