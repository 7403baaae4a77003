/*
 * Manages the user access control list of an Intel AMT device over WS-Management. Most public
 * operations build a call to a method of the AMT_AuthorizationService instance (or read
 * AMT_GeneralSettings), invoke it on the shared connection, and parse its ReturnValue into a
 * PT_STATUS. Most non-success statuses go to the ACLManager's ParseException, reached through
 * amt.Config.ACL, while other errors are rewrapped as ACLManageabilityException carrying this
 * device's host and the operation name. Per-handle reads all go through GetUserEntry, which tells
 * digest and Kerberos entries apart by whether a DigestUsername is present. Name-based calls first
 * resolve a handle through ACLManager.GetUserHandle, and list calls enumerate every handle with
 * GetAllUsersHandles before reading each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Convert = System.Convert;

namespace Intel.Manageability.ACL
{
    /// <summary>
    /// Implements IACLInternal on top of CimFrameworkBase, whose Client and Connection are set from
    /// the AMT instance manager in the constructor and used by every WS-Management call below.
    /// </summary>
    internal class ACLWSMAN : CimFrameworkBase , IACLInternal
    {
        /// <summary>
        /// Text matched against exception messages in both CreateUser overloads; a failure whose
        /// message contains it is reported as ACLFailures.UserEntryAlreadyExists instead of
        /// GeneralError.
        /// </summary>
        private const string ACCESS_DENIED_STR = "The sender was not authorized to access the resource.";
        /// <summary>
        /// Source of the connection, of the ACLManager used for status parsing and handle lookup,
        /// and of the MajorVersion checked by CreateUser.
        /// </summary>
        private AMTInstanceManager amt;
        /// <summary>
        /// Host taken once in the constructor and placed in the exceptions built here as the
        /// machine of origin.
        /// </summary>
        private string machineAddress;

        /// <summary>
        /// Created on the first read of Kerberos and Digest and released in Dispose(bool); null
        /// means the property was never read.
        /// </summary>
        private KerberosUser kerberos;
        private DigestUser digest;


        private bool _disposed;

        /// <summary>
        /// Used only by GetUserEntry: {0} is the verb, {1} the WS-Management method and {2} the
        /// text StatusCodes gives for the returned status.
        /// </summary>
        private readonly string GENERAL_FAILURE_MESSAGE = "Fail to {0} user information. {1} returned {2} ";

        /// <summary>
        /// Reads amt.ConnectionInfoEX.Host here, so the manager must already hold its connection
        /// info; nothing in this class opens a connection itself.
        /// </summary>
        public ACLWSMAN(AMTInstanceManager amtInstanceManager)
        {
            amt = amtInstanceManager;
            Client = amt.WsManClient;
            Connection = amt.WsManConnection;
            machineAddress = amt.ConnectionInfoEX.Host;
        }

        public UserEntry<DigestEntry> Digest
        {
            // Builds the DigestUser on first read and returns that same object afterward;
            // Dispose(bool) uses this field to release it.
            get
            {
                if (digest == null)
                {
                    digest = new DigestUser(amt);                   
                }
                return digest;
            }
            set { }
        }

        public UserEntry<KerberosEntry> Kerberos
        {
            get
            {
                if (kerberos == null)
                {
                    kerberos = new KerberosUser(amt);
                }
                return kerberos;
            }
            set { }
        }

        /// <summary>
        /// Replaces the admin account's name and password through SetAdminAclEntryEx. The name must
        /// have 1 to 32 characters; a null, empty or 33-character name throws InvalidUserName
        /// before any call reaches the device. The password bytes are sent Base64-encoded.
        /// </summary>
        public void UpdateAdmin(string newUserName, byte[] digestPassword)
        {
            #region Check Parameters
            if (string.IsNullOrEmpty(newUserName) || newUserName.Length > 32)
            {
                throw new ACLManageabilityException(
                    "Failed to update Admin user.",
                    "UpdateAdmin",
                    machineAddress,
                    ACLFailures.InvalidUserName,
                    "");
            }
            #endregion

            // Any exception in this block, including one raised from ParseException, leaves as an
            // ACLManageabilityException with GeneralError and the caught message; a null
            // digestPassword makes Convert.ToBase64String throw and also ends here.
            try
            {
                var authService = Connection.NewReference("SELECT * FROM AMT_AuthorizationService WHERE Name='Intel(r) AMT Authorization Service'");
                var setAdminAclEntryExInput = authService.CreateMethodInput("SetAdminAclEntryEx");
                setAdminAclEntryExInput.SetProperty("Username", newUserName);
                setAdminAclEntryExInput.SetProperty("DigestPassword", Convert.ToBase64String(digestPassword));
                var setAdminAclEntryExOutput = authService.InvokeMethod(setAdminAclEntryExInput);

                // ReturnValue arrives as text and is parsed to uint before the cast; a non-numeric
                // value throws FormatException, which the catch turns into GeneralError.
                var status = (PT_STATUS)uint.Parse(setAdminAclEntryExOutput.GetProperty("ReturnValue").ToString());

                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    ((ACLManager)amt.Config.ACL).ParseException(status, "update", "SetAdminAclEntryEx", "UpdateAdmin");
                }
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "UpdateAdmin", machineAddress, ACLFailures.GeneralError, "", ex.InnerException);
            }
        }

        /// <summary>
        /// Reads the admin user name with GetAdminAclEntry; every failure, whether a status or a
        /// transport error, is rethrown with GeneralError.
        /// </summary>
        public string GetAdmin()
        {
            try
            {
                var authService = Connection.NewReference("SELECT * FROM AMT_AuthorizationService WHERE Name='Intel(r) AMT Authorization Service'");
                var getAdminAclEntryInput = authService.CreateMethodInput("GetAdminAclEntry");
                var getAdminAclEntryOutput = authService.InvokeMethod(getAdminAclEntryInput);

                var status = (PT_STATUS)uint.Parse(getAdminAclEntryOutput.GetProperty("ReturnValue").ToString());

                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    ((ACLManager)amt.Config.ACL).ParseException(status, "get", "GetAdminAclEntry", "GetAdmin");
                }

                // Username is read only after the status check has passed.
                return getAdminAclEntryOutput.GetProperty("Username").ToString();
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetAdmin", machineAddress, ACLFailures.GeneralError, "", ex.InnerException);
            }
        }

        /// <summary>
        /// Returns the DigestRealm property of the AMT_GeneralSettings instance fetched with Get();
        /// no status code is involved, so only an exception signals failure.
        /// </summary>
        public string GetDigestRealm()
        {
            try
            {
                var generalSetting = Connection.NewReference("SELECT * FROM AMT_GeneralSettings WHERE InstanceID='Intel(r) AMT: General Settings'").Get();

                return generalSetting.GetProperty("DigestRealm").ToString();
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetDigestRealm", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
        }

        /// <summary>
        /// Reads one entry by handle as a KerberosEntry. An entry that has a DigestUsername is a
        /// digest user, so default(KerberosEntry) is returned for it; otherwise the SID bytes are
        /// Base64-encoded again and the access and realm numbers are cast to their enums.
        /// </summary>
        public KerberosEntry GetKerberosUser(uint handle)
        {
            try
            {
                string userName;
                byte[] pass;
                byte[] kerberosSid;
                uint accessVal;
                uint[] realms;
                GetUserEntry(handle, out userName, out pass, out kerberosSid, out accessVal, out realms);
                if (!string.IsNullOrEmpty(userName))
                {
                    return default(KerberosEntry);
                }

                var access = (AccessPermission) accessVal;
                // Realm numbers are cast one for one in device order, e.g. realms {3, 5} become a
                // two-element list of (Realm)3 and (Realm)5.
                var realmsList = new List<Realm>(Array.ConvertAll(realms, value => (Realm) value));
                return new KerberosEntry(Convert.ToBase64String(kerberosSid), realmsList, access);
            }
            catch (ACLManageabilityException ex)
            {
                // Only ACLManageabilityException is caught here, because GetUserEntry already
                // wraps every other exception in that type; the rewrap keeps failure, tip and
                // status and swaps in this method's name.
                throw new ACLManageabilityException(ex.Message, "GetKerberosUser", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
        }

        /// <summary>
        /// Mirror of GetKerberosUser(uint): returns default(DigestEntry) when the entry has no
        /// DigestUsername, and otherwise copies name, access and realms. No password is filled in,
        /// since GetUserEntry always yields an empty array.
        /// </summary>
        public DigestEntry GetDigestUser(uint handle)
        {
            try
            {
                string userName;
                byte[] pass;
                byte[] kerberosSid;
                uint accessVal;
                uint[] realms;
                GetUserEntry(handle, out userName, out pass, out kerberosSid, out accessVal, out realms);
                if (string.IsNullOrEmpty(userName))
                {
                    return default(DigestEntry);
                }

                var access = (AccessPermission)accessVal;
                var realmsList = new List<Realm>(Array.ConvertAll(realms, value => (Realm)value));
                return new DigestEntry { Access = access, Realms = realmsList, UserName = userName };
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetKerberosUser", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
        }

        /// <summary>
        /// Gives one identifying string for any handle: the digest user name when present,
        /// otherwise the Kerberos SID in Base64.
        /// </summary>
        public string GetUserNameOrSid(uint handle)
        {
            try
            {
                string userName;
                byte[] pass;
                byte[] kerberosSid;
                uint accessVal;
                uint[] realms;
                GetUserEntry(handle, out userName, out pass, out kerberosSid, out accessVal, out realms);

                return string.IsNullOrEmpty(userName) ? Convert.ToBase64String(kerberosSid) : userName;
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetUserNameOrSid", ex.MachineOrigin, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
        }

        /// <summary>
        /// Collects the user ACL handles by paging EnumerateUserAclEntries and returns them in the
        /// order the replies list them; an empty ACL gives an empty array.
        /// </summary>
        public uint[] GetAllUsersHandles()
        {
            var handles = new List<uint>();

            try
            {
                var authService = Connection.NewReference("SELECT * FROM AMT_AuthorizationService WHERE Name='Intel(r) AMT Authorization Service'");
                IWsmanItem handlesProp;
                uint totalCount;
                // Enumeration starts at index 1 and goes on from the next index, since a reply
                // holds only some of the handles, until TotalCount handles are read.
                do
                {
                    var enumerateUserAclEntriesInput = authService.CreateMethodInput("EnumerateUserAclEntries");
                    // Example: with 60 entries and replies holding 50 handles, the first call
                    // sends StartIndex 1, the second sends 51 once 50 handles are held, and the
                    // loop stops at 60.
                    enumerateUserAclEntriesInput.SetProperty("StartIndex", (handles.Count + 1).ToString());
                    var enumerateUserAclEntriesOutput = authService.InvokeMethod(enumerateUserAclEntriesInput);

                    var status = (PT_STATUS)uint.Parse(enumerateUserAclEntriesOutput.GetProperty("ReturnValue").ToString());
                    if (status != PT_STATUS.PT_STATUS_SUCCESS)
                    {
                        ((ACLManager) amt.Config.ACL).ParseException(status, "enumerate", "EnumerateUserAclEntries",
                            "GetAllUsers");
                    }

                    handlesProp = enumerateUserAclEntriesOutput.GetProperty("Handles");
                    // TotalCount is read again from every reply, so the stop condition follows the
                    // latest count the device reports.
                    totalCount = uint.Parse(enumerateUserAclEntriesOutput.GetProperty("TotalCount").ToString());
                    // The handles are copied in the order the replies list them. A reply with no
                    // handles ends the enumeration.
                    foreach (var handle in handlesProp)
                    {
                        handles.Add(uint.Parse(handle.ToString()));
                    }
                } while (handlesProp.Count > 0 && handles.Count < totalCount);
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetAllUsers", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
            return handles.ToArray();
        }

        /// <summary>
        /// Rewrites an existing Kerberos entry: the handle is found by SID through GetUserHandle,
        /// then UpdateUserAclEntryEx receives that handle, the SID, the access value and each
        /// realm.
        /// </summary>
        public void UpdateUser(KerberosEntry user, byte[] digestPass)
        {
            // Realms are converted before the try block, so an exception from this line reaches
            // the caller without being wrapped.
            var realms = Array.ConvertAll(user.Realms.ToArray(), value => (uint) value);
            try
            {
                
                var handle = ((ACLManager)amt.Config.ACL).GetUserHandle(user.UserNameOrSID);

                var authService = Connection.NewReference("SELECT * FROM AMT_AuthorizationService WHERE Name='Intel(r) AMT Authorization Service'");
                var updateUserAclEntryExInput = authService.CreateMethodInput("UpdateUserAclEntryEx");
                updateUserAclEntryExInput.SetProperty("Handle", handle.ToString());
                updateUserAclEntryExInput.SetProperty("KerberosUserSid", user.UserNameOrSID);
                updateUserAclEntryExInput.SetProperty("AccessPermission", ((uint)user.Access).ToString());

                // AddProperty is called once per realm, so each realm becomes its own Realms
                // element of the input.
                foreach (var realm in realms)
                {
                    updateUserAclEntryExInput.AddProperty("Realms", realm.ToString());
                }

                var updateUserAclEntryExOutput = authService.InvokeMethod(updateUserAclEntryExInput);

                var status = (PT_STATUS)uint.Parse(updateUserAclEntryExOutput.GetProperty("ReturnValue").ToString());
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    ((ACLManager)amt.Config.ACL).ParseException(status, "update", "UpdateUserAclEntryEx", "UpdateUser");
                }
            }
            catch (ACLManageabilityException ex)
            {
                // Failures from GetUserHandle or ParseException keep their failure, tip and
                // status; any other exception becomes GeneralError below.
                throw new ACLManageabilityException(ex.Message, "UpdateUser", machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "UpdateUser", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
        }

        /// <summary>
        /// Adds a Kerberos entry with AddUserAclEntryEx and, for some failure codes, falls back to
        /// UpdateUser with the same entry. INVALID_NAME always takes the update path; NOT_PERMITTED
        /// takes it only when amt.MajorVersion is below 6 and otherwise goes to ParseException, as
        /// do all other non-success codes.
        /// </summary>
        public void CreateUser(KerberosEntry user, byte[] digestPass)
        {
            var realms = Array.ConvertAll(user.Realms.ToArray(), value => (uint)value);
            try
            {
                var authService = Connection.NewReference("SELECT * FROM AMT_AuthorizationService WHERE Name='Intel(r) AMT Authorization Service'");
                var addUserAclEntryExInput = authService.CreateMethodInput("AddUserAclEntryEx");

                addUserAclEntryExInput.SetProperty("KerberosUserSid", user.UserNameOrSID);
                addUserAclEntryExInput.SetProperty("AccessPermission", ((uint)user.Access).ToString());

                foreach (var realm in realms)
                {
                    addUserAclEntryExInput.AddProperty("Realms", realm.ToString());
                }
                var addUserAclEntryExOutput = authService.InvokeMethod(addUserAclEntryExInput);

                var status = (PT_STATUS)uint.Parse(addUserAclEntryExOutput.GetProperty("ReturnValue").ToString());

                // Example: a device with MajorVersion 5 that returns NOT_PERMITTED leads to
                // UpdateUser; the same code from version 6 or later goes to ParseException.
                switch (status)
                {
                    case PT_STATUS.PT_STATUS_SUCCESS :
                        break;
                    case PT_STATUS.PT_STATUS_INVALID_NAME :
                        UpdateUser(user, digestPass);
                        break;
                    case PT_STATUS.PT_STATUS_NOT_PERMITTED :
                        if (amt.MajorVersion < 6)
                        {
                            UpdateUser(user, digestPass);
                        }
                        else
                        {
                            ((ACLManager)amt.Config.ACL).ParseException(status, "create", "AddUserAclEntryEx", "CreateUser");
                        }
                        break;
                    default :
                        ((ACLManager)amt.Config.ACL).ParseException(status, "create", "AddUserAclEntryEx", "CreateUser");
                        break;
                }
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "CreateUser", machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                // A message containing ACCESS_DENIED_STR is reported as UserEntryAlreadyExists,
                // with that failure prefixed to the message; any other exception becomes
                // GeneralError.
                if (ex.Message.Contains(ACCESS_DENIED_STR))
                {
                    throw new ACLManageabilityException(ACLFailures.UserEntryAlreadyExists + 
                        ": " +
                        ex.Message, "CreateUser", machineAddress, ACLFailures.UserEntryAlreadyExists, string.Empty, ex.InnerException);
                }
                else
                {
                    throw new ACLManageabilityException(ex.Message, "CreateUser", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
                }

            }
        }

        /// <summary>
        /// Removes an entry by name: GetUserHandle turns the given name into a handle, and
        /// RemoveUserAclEntry deletes it.
        /// </summary>
        public void DeleteUser(string name)
        {
            try
            {
                var handle = ((ACLManager)amt.Config.ACL).GetUserHandle(name);

                var authService = Connection.NewReference("SELECT * FROM AMT_AuthorizationService WHERE Name='Intel(r) AMT Authorization Service'");
                var removeUserAclEntryInput = authService.CreateMethodInput("RemoveUserAclEntry");
                removeUserAclEntryInput.SetProperty("Handle", handle.ToString());
                var removeUserAclEntryOutput = authService.InvokeMethod(removeUserAclEntryInput);

                var status = (PT_STATUS)uint.Parse(removeUserAclEntryOutput.GetProperty("ReturnValue").ToString());
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    ((ACLManager)amt.Config.ACL).ParseException(status, "delete", "RemoveUserAclEntry", "DeleteUser");
                }
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "DeleteUser", machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "DeleteUser", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
        }

        /// <summary>
        /// Converts every enumerated handle with GetKerberosUserEntry, which yields
        /// default(KerberosEntry) for digest entries, then keeps only entries with a non-empty
        /// UserNameOrSID. Each handle costs one GetUserAclEntryEx call on top of the enumeration
        /// calls.
        /// </summary>
        public List<KerberosEntry> GetAllKerbUsers()
        {
            try
            {
                var kerbUsers =
                    new List<KerberosEntry>(
                        Array.ConvertAll(GetAllUsersHandles(), value => GetKerberosUserEntry(value)));
                kerbUsers.RemoveAll(val => string.IsNullOrEmpty(val.UserNameOrSID));
                return kerbUsers;
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetAllKerbUsers", machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetAllKerbUsers", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
        }

        /// <summary>
        /// Resolves the name to a handle and reads it as a Kerberos entry; a handle that holds a
        /// digest user gives default(KerberosEntry).
        /// </summary>
        public KerberosEntry GetKerberosUser(string userName)
        {
            try
            {
                var handle = ((ACLManager) amt.Config.ACL).GetUserHandle(userName);
                return GetKerberosUserEntry(handle);
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetKerbUser",machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetKerbUser", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
        }

        /// <summary>
        /// Rewrites an existing digest entry found by user name, sending the name, the Base64
        /// password, access and realms to UpdateUserAclEntryEx. CreateUser(DigestEntry) calls it as
        /// a fallback and checks the Failure of any ACLManageabilityException it throws.
        /// </summary>
        public void UpdateUser(DigestEntry user, byte[] digestPass)
        {
            var realms = Array.ConvertAll(user.Realms.ToArray(), value => (uint)value);
            try
            {
                var handle = ((ACLManager)amt.Config.ACL).GetUserHandle(user.UserName);

                var authService = Connection.NewReference("SELECT * FROM AMT_AuthorizationService WHERE Name='Intel(r) AMT Authorization Service'");
                var updateUserAclEntryExInput = authService.CreateMethodInput("UpdateUserAclEntryEx");
                updateUserAclEntryExInput.SetProperty("Handle", handle.ToString());
                updateUserAclEntryExInput.SetProperty("DigestUsername", user.UserName);
                updateUserAclEntryExInput.SetProperty("DigestPassword", Convert.ToBase64String(digestPass));
                updateUserAclEntryExInput.SetProperty("AccessPermission", ((uint)user.Access).ToString());

                foreach (var realm in realms)
                {
                    updateUserAclEntryExInput.AddProperty("Realms", realm.ToString());
                }

                var updateUserAclEntryExOutput = authService.InvokeMethod(updateUserAclEntryExInput);

                var status = (PT_STATUS)uint.Parse(updateUserAclEntryExOutput.GetProperty("ReturnValue").ToString());
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    ((ACLManager)amt.Config.ACL).ParseException(status, "update", "UpdateUserAclEntryEx", "UpdateUser");
                }
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "UpdateUser", machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "UpdateUser", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
        }

        /// <summary>
        /// Same add-then-update flow as the Kerberos overload, with name and Base64 password in
        /// place of the SID. If the fallback UpdateUser fails with UserNameDoesNotExists, the
        /// original AddUserAclEntryEx status goes to ParseException, so the caller sees the add
        /// failure; any other update failure is rethrown under the name AddUserAclEntryEx.
        /// </summary>
        public void CreateUser(DigestEntry user, byte[] digestPass)
        {
            var realms = Array.ConvertAll(user.Realms.ToArray(), value => (uint)value);
            try
            {
                var authService = Connection.NewReference("SELECT * FROM AMT_AuthorizationService WHERE Name='Intel(r) AMT Authorization Service'");
                var addUserAclEntryExInput = authService.CreateMethodInput("AddUserAclEntryEx");

                addUserAclEntryExInput.SetProperty("DigestUsername", user.UserName);
                addUserAclEntryExInput.SetProperty("DigestPassword", Convert.ToBase64String(digestPass));
                addUserAclEntryExInput.SetProperty("AccessPermission", ((uint)user.Access).ToString());

                foreach (var realm in realms)
                {
                    addUserAclEntryExInput.AddProperty("Realms", realm.ToString());
                }
                var addUserAclEntryExOutput = authService.InvokeMethod(addUserAclEntryExInput);

                var status = (PT_STATUS)uint.Parse(addUserAclEntryExOutput.GetProperty("ReturnValue").ToString());

                switch (status)
                {
                    case PT_STATUS.PT_STATUS_SUCCESS:
                        break;
                    case PT_STATUS.PT_STATUS_INVALID_NAME:
                        try
                        {
                            UpdateUser(user, digestPass);
                        }

                        catch (ACLManageabilityException ex)
                        {
                            if (ex.Failure == ACLFailures.UserNameDoesNotExists)
                            {
                                ((ACLManager)amt.Config.ACL).ParseException(status, "create", "AddUserAclEntryEx", "CreateUser");
                            }
                            else
                            {
                                throw new ACLManageabilityException(ex.Message, "AddUserAclEntryEx", machineAddress,
                                    ex.Failure, ex.Tip, ex.InnerException);
                            }
                        }
                        break;
                    case PT_STATUS.PT_STATUS_NOT_PERMITTED:
                        // Below major version 6, NOT_PERMITTED gets the same update fallback and
                        // the same UserNameDoesNotExists check as INVALID_NAME.
                        if (amt.MajorVersion < 6)
                        {
                            try
                            {
                                UpdateUser(user, digestPass);
                            }
                            catch (ACLManageabilityException ex)
                            {
                                if (ex.Failure == ACLFailures.UserNameDoesNotExists)
                                {
                                    ((ACLManager)amt.Config.ACL).ParseException(status, "create", "AddUserAclEntryEx", "CreateUser");
                                }
                                else
                                {
                                    throw new ACLManageabilityException(ex.Message, "AddUserAclEntryEx", machineAddress,
                                        ex.Failure, ex.Tip, ex.InnerException);
                                }
                            }
                        }
                        else
                        {
                            ((ACLManager)amt.Config.ACL).ParseException(status, "create", "AddUserAclEntryEx", "CreateUser");
                        }
                        break;
                    default:
                        ((ACLManager)amt.Config.ACL).ParseException(status, "create", "AddUserAclEntryEx", "CreateUser");
                        break;
                }
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "CreateUser", machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains(ACCESS_DENIED_STR))
                {
                    throw new ACLManageabilityException(ACLFailures.UserEntryAlreadyExists +
                        ": " +
                        ex.Message, "CreateUser", machineAddress, ACLFailures.UserEntryAlreadyExists, string.Empty, ex.InnerException);
                }
                else
                {
                    throw new ACLManageabilityException(ex.Message, "CreateUser", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
                }

            }
        }

        /// <summary>
        /// Converts every enumerated handle with GetDigestUserEntry, then drops entries whose
        /// UserName is null or empty, which includes the defaults returned for Kerberos handles.
        /// </summary>
        public List<DigestEntry> GetAllDigestUsers()
        {
            try
            {
                var digestUsers =
                                    new List<DigestEntry>(
                                        Array.ConvertAll(GetAllUsersHandles(), value => GetDigestUserEntry(value)));
                digestUsers.RemoveAll(e => string.IsNullOrEmpty(e.UserName));
                return digestUsers;
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetAllUsers", machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetAllUsers", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
        }

        /// <summary>
        /// Resolves the name to a handle and reads it as a digest entry; a handle that holds a
        /// Kerberos user gives default(DigestEntry).
        /// </summary>
        public DigestEntry GetDigestUser(string userName)
        {
            try
            {
                var handle = ((ACLManager)amt.Config.ACL).GetUserHandle(userName);
                return GetDigestUserEntry(handle);
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetUser",machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetUser", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
        }

        /// <summary>
        /// Single reader behind all per-handle lookups: calls GetUserAclEntryEx and splits the
        /// reply into out values. password is always an empty array, and kerberosSid and userName
        /// stay null when the reply has those properties null. A non-success status throws
        /// GeneralError carrying the numeric PT_STATUS and its text.
        /// </summary>
        private void GetUserEntry(uint handle, out string userName, out byte[] password, out byte[] kerberosSid, out uint access, out uint[] realms)
        {
            // These two are assigned before the try so they are set on every path; userName,
            // access and realms are assigned only on success, which compiles because every failure
            // path throws.
            password = new byte[0];
            kerberosSid = null;

            try
            {
                var authService = Connection.NewReference("SELECT * FROM AMT_AuthorizationService WHERE Name='Intel(r) AMT Authorization Service'");
                var getUserAclEntryExInput = authService.CreateMethodInput("GetUserAclEntryEx");
                getUserAclEntryExInput.SetProperty("Handle", handle.ToString());
                var getUserAclEntryExOutput = authService.InvokeMethod(getUserAclEntryExInput);

                var status = (PT_STATUS)uint.Parse(getUserAclEntryExOutput.GetProperty("ReturnValue").ToString());
                if (status != PT_STATUS.PT_STATUS_SUCCESS)
                {
                    throw new ACLManageabilityException(
                        string.Format(GENERAL_FAILURE_MESSAGE, "get", "GetUserAclEntryEx",
                            StatusCodes.ToString(status)), "GetUserEntry", machineAddress, ACLFailures.GeneralError, "", (uint)status);
                }

                // A null DigestUsername gives a null userName, which callers take to mean a
                // Kerberos entry.
                userName = !getUserAclEntryExOutput.GetProperty("DigestUsername").IsNull ? getUserAclEntryExOutput.GetProperty("DigestUsername").ToString() : null;
                access = uint.Parse(getUserAclEntryExOutput.GetProperty("AccessPermission").ToString());

                var i = 0;
                var kerberosSidOutput = getUserAclEntryExOutput.GetProperty("KerberosUserSid");
                if (!kerberosSidOutput.IsNull)
                {
                    // The device sends the SID as Base64; it is decoded to bytes here, and the
                    // callers that return it encode it again.
                    kerberosSid = Convert.FromBase64String(kerberosSidOutput.ToString());
                }
                var realmsProp = getUserAclEntryExOutput.GetProperty("Realms");
                // The array is sized from the property's Count and filled in order through the
                // counter i, e.g. realms "3" and "5" give {3, 5}.
                realms = new uint[realmsProp.Count];
                foreach (var realm in realmsProp)
                {
                    realms[i++] = uint.Parse(realm.ToString());
                }
            }
            catch (ACLManageabilityException ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetUserEntry",machineAddress, ex.Failure, ex.Tip, ex.PT_STATUS, ex.InnerException);
            }
            catch (Exception ex)
            {
                throw new ACLManageabilityException(ex.Message, "GetUserEntry", machineAddress, ACLFailures.GeneralError, string.Empty, ex.InnerException);
            }
        }

        /// <summary>
        /// Unwrapped twin of GetDigestUser(uint), used by the list and name lookups, whose callers
        /// add their own exception context; GetUserEntry failures arrive already wrapped.
        /// </summary>
        private DigestEntry GetDigestUserEntry(uint handle)
        {
            string userName;

            byte[] pass;
            byte[] kerberosSid;
            uint accessVal;
            uint[] realms;

            GetUserEntry(handle, out userName, out pass, out kerberosSid, out accessVal, out realms);
            if (string.IsNullOrEmpty(userName))
            {
                return default(DigestEntry);
            }
            var access = (AccessPermission)accessVal;
            var realmsList = new List<Realm>(Array.ConvertAll(realms, value => (Realm)value));
            return new DigestEntry { Access = access, Realms = realmsList, UserName = userName };

        }

        /// <summary>
        /// Unwrapped twin of GetKerberosUser(uint): default(KerberosEntry) for an entry with a
        /// digest name, otherwise the Base64 SID with access and realms.
        /// </summary>
        private KerberosEntry GetKerberosUserEntry(uint handle)
        {
            string userName;

            byte[] pass;
            byte[] kerberosSid;
            uint accessVal;
            uint[] realms;

            GetUserEntry(handle, out userName, out pass, out kerberosSid, out accessVal, out realms);
            if (!string.IsNullOrEmpty(userName))
            {
                return default(KerberosEntry);
            }
            var access = (AccessPermission)accessVal;
            var realmsList = new List<Realm>(Array.ConvertAll(realms, value => (Realm)value));
            return new KerberosEntry(Convert.ToBase64String(kerberosSid), realmsList, access);
        }

        /// <summary>
        /// Runs its body once, guarded by _disposed. With disposing true it releases the lazily
        /// created user objects and then connection objects reached through amt, including the
        /// WS-Management client's connection, so the shared AMTInstanceManager's connection is
        /// disposed together with this object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (disposing)
            {
                kerberos?.Dispose();
                digest?.Dispose();
                amt.ConnectionInfoEX?.Dispose();
                amt.Session?.ConnectionInfo?.Dispose();
                amt.WsManClient.Connection?.Dispose();
            }
        }


        /// <summary>
        /// Public disposal entry: releases managed resources through Dispose(true) and suppresses
        /// finalization.
        /// </summary>
        public void Dispose()
        {            
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
