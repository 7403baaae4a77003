/*
 * Implements the device side of third-party data storage by mapping each IStorageInternal method
 * to one WS-Management method call on AMT_ThirdPartyDataStorageService; RegisterApplication is the
 * exception and makes three calls. Every call goes through the static Invoke, which resolves the
 * service reference from the selector, fills the method input through a callback, invokes the
 * method and checks ReturnValue before any output is read. Handles and sizes travel as decimal
 * strings, booleans as lower-case text and block data as base64. The output readers wrap parse
 * failures as GeneralError naming the output, the method and the host. StorageAdminWSMAN reuses
 * the static Invoke for its own service.
 */
using System;
using System.Collections.Generic;

using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Impl;

namespace Intel.Manageability.Storage
{
    /// <summary>
    /// WS-Management calls to AMT_ThirdPartyDataStorageService. A non-zero ReturnValue is thrown
    /// as StorageManagabilityException with the mapped failure and the PT_STATUS; a transport or
    /// parse error is thrown as GeneralError with the error as inner exception.
    /// </summary>
    internal class StorageWSMAN : CimFrameworkBase, IStorageInternal
    {
        /// <summary>
        /// Selects the service instance that every call targets by its Name value.
        /// </summary>
        private const string STORAGE_SERVICE = "SELECT * FROM AMT_ThirdPartyDataStorageService WHERE Name='Intel(r) AMT Third Party Data Storage Service'";

        private AMTInstanceManager amt;
        private string machineAddress;

        public StorageWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.amt = amtInstanceManager;
            this.Client = amt.WsManClient;
            this.Connection = amt.WsManConnection;
            // The host is read once here and becomes the origin of every exception this class
            // throws, including those from the output readers.
            this.machineAddress = amtInstanceManager.ConnectionInfoEX.Host;
        }

        public string MachineAddress
        {
            get { return machineAddress; }
        }

        public uint GetMTU()
        {
            // A null callback makes Invoke skip input filling, so the method is called with an
            // empty input.
            IManagedInstance output = Invoke("GetMTU", null);
            return GetUInt(output, "Mtu", "GetMTU");
        }

        public void GetWriteEraseLimit(out uint writeEraseLimit)
        {
            IManagedInstance output = Invoke("GetWriteEraseLimit", null);
            // Once the call has succeeded, this still throws GeneralError if WriteEraseLimit is
            // not decimal uint text.
            writeEraseLimit = GetUInt(output, "WriteEraseLimit", "GetWriteEraseLimit");
        }

        public void RegisterApplication(Guid uuid, string vendorName, string applicationName, string enterpriseName,
            out string sessionHandle, out uint applicationHandle, out uint bytesAvailable)
        {
            IManagedInstance output = Invoke("RegisterApplication", input =>
            {
                // The GUID goes as 32 upper-case hex digits without dashes, in ToByteArray order,
                // which reverses the byte order of the first three groups. A Guid printed as
                // 00010203-0405-0607-0809-0a0b0c0d0e0f is sent as
                // 030201000504070608090A0B0C0D0E0F.
                input.SetProperty("CallerUUID", BitConverter.ToString(uuid.ToByteArray()).Replace("-", ""));
                input.SetProperty("VendorName", vendorName);
                input.SetProperty("ApplicationName", applicationName);
                input.SetProperty("EnterpriseName", enterpriseName);
            });
            // The two follow-up calls need the new session handle, so they run only after it is
            // read. If either one throws, the registration has already taken effect on the device
            // and sessionHandle has already been written through the out parameter.
            sessionHandle = GetString(output, "SessionHandle");
            applicationHandle = GetCurrentApplicationHandle(sessionHandle);
            bytesAvailable = GetBytesAvailable(sessionHandle);
        }

        /// <summary>
        /// Each of these two is one call keyed only by the session handle; RegisterApplication
        /// calls both right after it opens a session.
        /// </summary>
        public uint GetCurrentApplicationHandle(string sessionHandle)
        {
            IManagedInstance output = Invoke("GetCurrentApplicationHandle", input => input.SetProperty("SessionHandle", sessionHandle));
            return GetUInt(output, "ApplicationHandle", "GetCurrentApplicationHandle");
        }

        public uint GetBytesAvailable(string sessionHandle)
        {
            IManagedInstance output = Invoke("GetBytesAvailable", input => input.SetProperty("SessionHandle", sessionHandle));
            return GetUInt(output, "BytesAvailable", "GetBytesAvailable");
        }

        public void UnregisterApplication(string sessionHandle)
        {
            // Only ReturnValue is checked; this call has no output to read.
            Invoke("UnregisterApplication", input => input.SetProperty("SessionHandle", sessionHandle));
        }

        public void RemoveApplication(string sessionHandle)
        {
            Invoke("RemoveApplication", input => input.SetProperty("SessionHandle", sessionHandle));
        }

        public void GetRegisteredApplications(string sessionHandle, out uint[] applicationHandles)
        {
            IManagedInstance output = Invoke("GetRegisteredApplications", input => input.SetProperty("SessionHandle", sessionHandle));
            applicationHandles = GetUIntArray(output, "ApplicationHandles", "GetRegisteredApplications");
        }

        public void GetApplicationAttributes(string sessionHandle, uint applicationHandle, out string vendorName, out string applicationName)
        {
            IManagedInstance output = Invoke("GetApplicationAttributes", input =>
            {
                input.SetProperty("SessionHandle", sessionHandle);
                // Handles are sent as decimal text, so handle 42 goes as "42".
                input.SetProperty("ApplicationHandle", applicationHandle.ToString());
            });
            vendorName = GetString(output, "VendorName");
            applicationName = GetString(output, "ApplicationName");
        }

        public void AllocateBlock(string sessionHandle, uint size, bool hidden, string blockName, out uint blockHandle)
        {
            IManagedInstance output = Invoke("AllocateBlock", input =>
            {
                input.SetProperty("SessionHandle", sessionHandle);
                input.SetProperty("BytesRequested", size.ToString());
                // bool.ToString gives True or False; lower-casing sends true or false, the
                // xs:boolean spelling.
                input.SetProperty("BlockHidden", hidden.ToString().ToLower());
                input.SetProperty("BlockName", blockName);
            });
            blockHandle = GetUInt(output, "BlockHandle", "AllocateBlock");
        }

        public void DeallocateBlock(string sessionHandle, uint blockHandle)
        {
            Invoke("DeallocateBlock", input => SetBlockInput(input, sessionHandle, blockHandle));
        }

        public void GetAllocatedBlocks(string sessionHandle, uint ownerApplicationHandle, out uint[] blockHandles)
        {
            IManagedInstance output = Invoke("GetAllocatedBlocks", input =>
            {
                input.SetProperty("SessionHandle", sessionHandle);
                // The owner handle, not the session, selects the application whose block handles
                // are listed.
                input.SetProperty("BlockOwnerApplication", ownerApplicationHandle.ToString());
            });
            blockHandles = GetUIntArray(output, "BlockHandles", "GetAllocatedBlocks");
        }

        public void GetBlockAttributes(string sessionHandle, uint blockHandle, out uint size, out bool hidden, out string blockName)
        {
            IManagedInstance output = Invoke("GetBlockAttributes", input => SetBlockInput(input, sessionHandle, blockHandle));
            size = GetUInt(output, "BlockSize", "GetBlockAttributes");
            // bool.Parse accepts true or false in any letter case, so an output of 1 or 0 fails
            // and is thrown as GeneralError.
            hidden = GetBool(output, "BlockHidden", "GetBlockAttributes");
            // An absent name reads as an empty string, not as an error.
            blockName = GetString(output, "BlockName");
        }

        public void SetBlockName(string sessionHandle, uint blockHandle, string blockName)
        {
            Invoke("SetBlockName", input =>
            {
                SetBlockInput(input, sessionHandle, blockHandle);
                input.SetProperty("BlockName", blockName);
            });
        }

        public void SetBlockVisibility(string sessionHandle, uint blockHandle, bool hidden)
        {
            Invoke("SetBlockVisibility", input =>
            {
                SetBlockInput(input, sessionHandle, blockHandle);
                input.SetProperty("BlockHidden", hidden.ToString().ToLower());
            });
        }

        public void ReadBlock(string sessionHandle, uint blockHandle, uint offset, uint count, out byte[] data)
        {
            IManagedInstance output = Invoke("ReadBlock", input =>
            {
                SetBlockInput(input, sessionHandle, blockHandle);
                input.SetProperty("ByteOffset", offset.ToString());
                // The count is sent exactly as requested; the returned array holds whatever the
                // decoded Data output contains.
                input.SetProperty("ByteCount", count.ToString());
            });
            // Data comes base64-encoded; a missing Data output is a parse error, never a null array.
            data = GetBytes(output, "Data", "ReadBlock");
        }

        public void WriteBlock(string sessionHandle, uint blockHandle, uint offset, byte[] data, out uint bytesWritten)
        {
            IManagedInstance output = Invoke("WriteBlock", input =>
            {
                SetBlockInput(input, sessionHandle, blockHandle);
                input.SetProperty("ByteOffset", offset.ToString());
                // The data is base64-encoded inside the callback, which runs within Invoke's try.
                // A null array therefore fails there as GeneralError before any request is sent.
                // The three bytes 01 02 03 are sent as AQID.
                input.SetProperty("Data", Convert.ToBase64String(data));
            });
            // BytesWritten is returned exactly as the device reports it.
            bytesWritten = GetUInt(output, "BytesWritten", "WriteBlock");
        }

        public void LockBlock(string sessionHandle, uint blockHandle)
        {
            // Lock and unlock differ only in the method name; both send the block input and read
            // no output.
            Invoke("LockBlock", input => SetBlockInput(input, sessionHandle, blockHandle));
        }

        public void UnlockBlock(string sessionHandle, uint blockHandle)
        {
            Invoke("UnlockBlock", input => SetBlockInput(input, sessionHandle, blockHandle));
        }

        public void AddPermissionsGroup(string sessionHandle, uint blockHandle, uint permissions, string groupName, out uint groupHandle)
        {
            IManagedInstance output = Invoke("AddPermissionsGroup", input =>
            {
                SetBlockInput(input, sessionHandle, blockHandle);
                input.SetProperty("GroupName", groupName);
                // Permissions are sent as the decimal uint, so PermissionEnum.ReadWrite goes as 2.
                input.SetProperty("GroupPermissions", permissions.ToString());
            });
            // A missing or non-numeric group handle throws here, even though the device call has
            // already succeeded.
            groupHandle = GetUInt(output, "PermissionsGroupHandle", "AddPermissionsGroup");
        }

        public void RemovePermissionsGroup(string sessionHandle, uint blockHandle, uint groupHandle)
        {
            Invoke("RemovePermissionsGroup", input => SetGroupInput(input, sessionHandle, blockHandle, groupHandle));
        }

        public void GetPermissionsGroups(string sessionHandle, uint blockHandle, out uint[] groupHandles)
        {
            IManagedInstance output = Invoke("GetPermissionsGroups", input => SetBlockInput(input, sessionHandle, blockHandle));
            groupHandles = GetUIntArray(output, "PermissionsGroupHandles", "GetPermissionsGroups");
        }

        public void GetPermissionsGroupAttributes(string sessionHandle, uint blockHandle, uint groupHandle, out string groupName, out uint permissions)
        {
            IManagedInstance output = Invoke("GetPermissionsGroupAttributes", input => SetGroupInput(input, sessionHandle, blockHandle, groupHandle));
            groupName = GetString(output, "GroupName");
            permissions = GetUInt(output, "GroupPermissions", "GetPermissionsGroupAttributes");
        }

        public void SetPermissionsGroupName(string sessionHandle, uint blockHandle, uint groupHandle, string groupName)
        {
            Invoke("SetPermissionsGroupName", input =>
            {
                SetGroupInput(input, sessionHandle, blockHandle, groupHandle);
                input.SetProperty("GroupName", groupName);
            });
        }

        public void SetPermissionsGroupPermissions(string sessionHandle, uint blockHandle, uint groupHandle, uint permissions)
        {
            Invoke("SetPermissionsGroupPermissions", input =>
            {
                SetGroupInput(input, sessionHandle, blockHandle, groupHandle);
                input.SetProperty("GroupPermissions", permissions.ToString());
            });
        }

        public void AddPermissionsGroupMembers(string sessionHandle, uint blockHandle, uint groupHandle, uint[] memberHandles)
        {
            // Adding and removing members share one input layout and differ only in the method
            // name.
            Invoke("AddPermissionsGroupMembers", input => SetMembersInput(input, sessionHandle, blockHandle, groupHandle, memberHandles));
        }

        public void RemovePermissionsGroupMembers(string sessionHandle, uint blockHandle, uint groupHandle, uint[] memberHandles)
        {
            Invoke("RemovePermissionsGroupMembers", input => SetMembersInput(input, sessionHandle, blockHandle, groupHandle, memberHandles));
        }

        public void GetPermissionsGroupMembers(string sessionHandle, uint blockHandle, uint groupHandle, out uint[] memberHandles)
        {
            IManagedInstance output = Invoke("GetPermissionsGroupMembers", input => SetGroupInput(input, sessionHandle, blockHandle, groupHandle));
            memberHandles = GetUIntArray(output, "MemberHandles", "GetPermissionsGroupMembers");
        }

        /// <summary>
        /// Every block-level call starts its input with these two properties; the group and member
        /// inputs build on this helper.
        /// </summary>
        private static void SetBlockInput(IManagedInstance input, string sessionHandle, uint blockHandle)
        {
            input.SetProperty("SessionHandle", sessionHandle);
            input.SetProperty("BlockHandle", blockHandle.ToString());
        }

        private static void SetGroupInput(IManagedInstance input, string sessionHandle, uint blockHandle, uint groupHandle)
        {
            SetBlockInput(input, sessionHandle, blockHandle);
            // Adds the group handle on top of the block input, so a group is always addressed
            // through its block.
            input.SetProperty("PermissionsGroupHandle", groupHandle.ToString());
        }

        private static void SetMembersInput(IManagedInstance input, string sessionHandle, uint blockHandle, uint groupHandle, uint[] memberHandles)
        {
            SetGroupInput(input, sessionHandle, blockHandle, groupHandle);
            // Each member handle is added as a repeated MemberHandles value. An empty array adds
            // none, and a null array throws inside Invoke's try and surfaces as GeneralError.
            foreach (uint member in memberHandles)
            {
                input.AddProperty("MemberHandles", member.ToString());
            }
        }

        /// <summary>
        /// Invokes one method of the storage service and returns its output. A non-zero
        /// ReturnValue is thrown with the failure that StorageHelper.GetFailure maps it to.
        /// </summary>
        private IManagedInstance Invoke(string methodName, Action<IManagedInstance> setInput)
        {
            // Duplicates are not allowed here, so PT_STATUS_DUPLICATE throws like any other
            // non-zero status.
            return Invoke(this.Connection, STORAGE_SERVICE, machineAddress, methodName, setInput, false);
        }

        /// <summary>
        /// Invokes one method of the given storage service and returns its output, or null for
        /// PT_STATUS_DUPLICATE when duplicateAllowed is set. Any other non-zero ReturnValue is
        /// thrown with the failure that StorageHelper.GetFailure maps it to.
        /// </summary>
        internal static IManagedInstance Invoke(IWsmanConnection connection, string service, string machineAddress, string methodName, Action<IManagedInstance> setInput, bool duplicateAllowed)
        {
            IManagedInstance output;
            uint returnValue;
            try
            {
                // Everything up to reading ReturnValue sits in one try block. A failure in
                // reference creation, input filling or the transport call, or a non-numeric
                // ReturnValue, becomes GeneralError with the caught exception as its inner
                // exception.
                IManagedReference serviceReference = connection.NewReference(service);
                IManagedInstance input = serviceReference.CreateMethodInput(methodName);
                if (setInput != null)
                {
                    setInput(input);
                }
                output = serviceReference.InvokeMethod(input);
                returnValue = uint.Parse(output.GetProperty("ReturnValue").ToString());
            }
            catch (Exception ex)
            {
                throw new StorageManagabilityException("Error: " + methodName + " failed, " + ex.Message, methodName, machineAddress, StorageFailure.GeneralError, string.Empty, ex);
            }

            // The duplicate test has to come before the non-zero test, because PT_STATUS_DUPLICATE
            // is itself non-zero and would otherwise throw.
            if (duplicateAllowed && returnValue == (uint)PT_STATUS.PT_STATUS_DUPLICATE)
            {
                return null;
            }
            if (returnValue != 0)
            {
                // The status appears as text in the message through StatusCodes.ToString. The raw
                // returnValue is passed last as the PT_STATUS, next to the failure that
                // StorageHelper.GetFailure maps it to.
                PT_STATUS status = (PT_STATUS)returnValue;
                throw new StorageManagabilityException(methodName + " failed: " + StatusCodes.ToString(status), methodName, machineAddress,
                    StorageHelper.GetFailure(status), string.Empty, returnValue);
            }
            // Reached only when ReturnValue is 0, so callers read outputs only from successful
            // calls.
            return output;
        }

        private static string GetString(IManagedInstance output, string name)
        {
            IWsmanItem item = output.GetProperty(name);
            // Absent and empty outputs both read as an empty string, so callers cannot tell them
            // apart.
            return item.IsNull ? string.Empty : item.ToString();
        }

        private uint GetUInt(IManagedInstance output, string name, string methodName)
        {
            try
            {
                // A negative or non-integer value, or one above 4294967295, throws here and is
                // rethrown as GeneralError naming the output and the method.
                return uint.Parse(output.GetProperty(name).ToString());
            }
            catch (Exception ex)
            {
                throw ParseFailure(name, methodName, ex);
            }
        }

        private bool GetBool(IManagedInstance output, string name, string methodName)
        {
            try
            {
                return bool.Parse(output.GetProperty(name).ToString());
            }
            catch (Exception ex)
            {
                throw ParseFailure(name, methodName, ex);
            }
        }

        private byte[] GetBytes(IManagedInstance output, string name, string methodName)
        {
            try
            {
                IWsmanItem item = output.GetProperty(name);
                // A null item is turned into a FormatException so that it takes the same catch as
                // bad base64.
                if (item.IsNull)
                {
                    throw new FormatException(name + " is missing");
                }
                // Invalid base64 throws FormatException; AQID decodes to the three bytes 01 02 03.
                return Convert.FromBase64String(item.ToString());
            }
            catch (Exception ex)
            {
                throw ParseFailure(name, methodName, ex);
            }
        }

        /// <summary>
        /// Reads an array output: absent gives an empty array, one value a one-element array.
        /// </summary>
        private uint[] GetUIntArray(IManagedInstance output, string name, string methodName)
        {
            try
            {
                IWsmanItem item = output.GetProperty(name);
                if (item.IsNull)
                {
                    return new uint[0];
                }
                if (!item.IsArray)
                {
                    return new uint[] { uint.Parse(item.ToString()) };
                }
                List<uint> values = new List<uint>();
                foreach (IWsmanItem value in item)
                {
                    // If one element fails to parse, the whole result is discarded; for example,
                    // 1, x, 3 throws instead of returning two handles.
                    values.Add(uint.Parse(value.ToString()));
                }
                return values.ToArray();
            }
            catch (Exception ex)
            {
                throw ParseFailure(name, methodName, ex);
            }
        }

        private StorageManagabilityException ParseFailure(string name, string methodName, Exception ex)
        {
            // The source is the WS-Management method name, the tip is empty, and the caught
            // exception is kept as the inner exception.
            return new StorageManagabilityException("Error: failed to read " + name + " of " + methodName + ", " + ex.Message, methodName, machineAddress, StorageFailure.GeneralError, string.Empty, ex);
        }
    }
}
