/*
 * Manages remote-access settings on a device over WS-Management: MPS servers
 * (AMT_ManagementPresenceRemoteSAP), the remote-access policy rules (triggers) that point at them,
 * user-initiated connection permissions, and closing an open tunnel. To add a trigger, the code
 * first resolves or creates each server reference and then invokes AddRemoteAccessPolicyRule. If
 * the rule cannot be added, it deletes only the servers this call created, which TriggerData flags
 * track. Reads enumerate the AMT_RemoteAccessPolicyAppliesToMPS association rows and regroup them
 * by the rule's Trigger value into Trigger objects with two external and two internal address
 * slots. Every method shares the Connection and instance manager set by the constructor and
 * rethrows failures as RemoteAccessManageabiltyException carrying a method name and the machine
 * address.
 */
using System;
using System.Collections.Generic;
using Intel.Management.Wsman;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Exceptions;
using Intel.Manageability.RemoteAccess;
using Intel.Manageability.Impl;
using Intel.Manageability.Utils;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    /// <summary>
    /// Implements IRemoteAccessInternal on top of CimFrameworkBase. The constructor must run first,
    /// because every method reads Connection, machineAddress or amtInstanceManager, and all three
    /// are set only there.
    /// </summary>
    class RemoteAccessWSMAN : CimFrameworkBase, IRemoteAccessInternal
    {
        #region Constants

        /// <summary>
        /// Address format for which CreateMPS leaves out the CN input; with any other format,
        /// mps.CommonName is sent to the device.
        /// </summary>
        const uint FQDN_FORMAT = 201;
        const uint MAX_CONFIGURED_MPS_NUMBER = 6;
        /// <summary>
        /// First 32-bit word of a periodic trigger's ExtendedData; a daily trigger starts with
        /// DAILY_INTERVAL instead, and that word count (two or three) is what GetTrigger later uses
        /// to tell them apart.
        /// </summary>
        const string PERIODIC_INTERVAL = "0";
        const string DAILY_INTERVAL = "1";
        /// <summary>
        /// Matched by substring against WsmanUnreachableException messages; when it appears, the
        /// enumerating methods treat the failure as an empty or finished result instead of an
        /// error.
        /// </summary>
        const string NO_ROUTE_EXCEPTION_MESSAGE = "No route can be determined to reach the destination role defined by the WSAddressing To.";

        #endregion

        #region Data Members

        /// <summary>
        /// Connection address, copied once in the constructor and put into most exceptions as the
        /// machine origin.
        /// </summary>
        String machineAddress;
        /// <summary>
        /// Supplies the device major and minor version for the unreachable-error checks, the
        /// certificate manager used for MPS client certificates, and the manual-certificate setting
        /// that RemoveMPS reads.
        /// </summary>
        AMTInstanceManager amtInstanceManager;

        #endregion

        #region C'Tor

        public RemoteAccessWSMAN(AMTInstanceManager amtInstance)
        {
            // Client and Connection belong to the base class; every WS-Management call in this
            // class goes through Connection.
            Client = amtInstance.WsManClient;
            Connection = amtInstance.WsManConnection;
            machineAddress = amtInstance.WsManConnection.Address;
            amtInstanceManager = amtInstance;
        }

        #endregion

        #region IRemoteAccessInternal methods

        /// <summary>
        /// Resolves or creates every server named in mpsList, then adds the rule. If adding the
        /// rule fails, the private CreateTrigger deletes only the servers created here. Any
        /// RemoteAccessManageabiltyException is rethrown with "CreateTrigger" as the method name
        /// and the original as inner exception, keeping its failure code and tip.
        /// </summary>
        public void CreateTrigger(Trigger trigger, MPSList mpsList)
        {
            try
            {
                // Must run before the rule is added, because the rule input carries the server
                // references this step returns.
                TriggerData triggerData = CreateOrUpdateTriggerMPSs(trigger, mpsList);
                CreateTrigger(trigger, triggerData);
            }
            catch (RemoteAccessManageabiltyException rme)
            {
                throw new RemoteAccessManageabiltyException(rme.Message,
                    "CreateTrigger",
                    rme.MachineOrigin,
                    rme.Failure,
                    rme.Tip,
                    rme);
            }
        }

        /// <summary>
        /// External-only path with one primary and an optional secondary. When primaryMPS is null,
        /// the server named in trigger.MPServersAddress[0] must already exist; when secondaryMPS is
        /// null, slot 1 is used if it is non-empty. Unlike the MPSList overload, a passed-in server
        /// whose address already exists is replaced through the private UpdateMPS.
        /// </summary>
        public void CreateTrigger(Trigger trigger, MPS? primaryMPS, MPS? secondaryMPS)
        {
            try
            {
                IManagedReference primaryManagementPresenceRemoteSAPRef;
                bool newPrimaryMps;
                IManagedReference secondaryManagementPresenceRemoteSAPRef;
                bool newSecondaryMps;
                CreateOrUpdateMPSs(trigger,
                                                        primaryMPS,
                                                        secondaryMPS,
                                                        out primaryManagementPresenceRemoteSAPRef,
                                                        out newPrimaryMps,
                                                        out secondaryManagementPresenceRemoteSAPRef,
                                                        out newSecondaryMps);
                // The new-server flags travel with the references so that a failed rule only
                // deletes servers this call created, never ones that existed before.
                CreateTrigger(trigger,
                    primaryManagementPresenceRemoteSAPRef,
                    newPrimaryMps,
                    secondaryManagementPresenceRemoteSAPRef,
                    newSecondaryMps);
            }
            catch (RemoteAccessManageabiltyException rme)
            {
                throw new RemoteAccessManageabiltyException(rme.Message,
                    "CreateTrigger",
                    rme.MachineOrigin,
                    rme.Failure,
                    rme.Tip,
                    rme);
            }
        }

        /// <summary>
        /// Sends the permission enum's numeric value as RequestedState to RequestStateChange on the
        /// user-initiated connection service; a nonzero ReturnValue throws GeneralError. Exceptions
        /// from the WS-Management calls themselves propagate unwrapped.
        /// </summary>
        public void SetUserPermissions(UserInitiatedPermission permissions)
        {
            IManagedReference externalReference = Connection.NewReference("SELECT * FROM AMT_UserInitiatedConnectionService WHERE Name='Intel(r) AMT User Initiated Connection Service'");
            IManagedInstance inputParams = externalReference.CreateMethodInput("RequestStateChange");
            inputParams.SetProperty("RequestedState", ((uint)permissions).ToString());
            inputParams = externalReference.InvokeMethod(inputParams);
            if (Convert.ToUInt32(inputParams.GetProperty("ReturnValue").ToString()) != 0)
            {
                throw new RemoteAccessManageabiltyException("Failed to set the user pemissions",
                    "SetUserPermissions",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    String.Empty);
            }
        }

        /// <summary>
        /// Finds the server by newMPSDetails.Address, so the address cannot be changed here; only
        /// the other settings are replaced. A missing address throws DoesNotExist, which the catch
        /// below rewraps with itself as inner exception.
        /// </summary>
        public void UpdateMPS(MPS newMPSDetails)
        {
            try
            {
                IManagedReference mpsRef = GetMPSRef(newMPSDetails.Address);
                if (mpsRef != null)
                {
                    // The private overload creates a replacement server, re-points the rules that
                    // used the old one and deletes it; the reference it returns is not needed
                    // here.
                    UpdateMPS(mpsRef, newMPSDetails);
                }
                else
                {
                    throw new RemoteAccessManageabiltyException("There is no MPS with " + newMPSDetails.Address + " address",
                     "UpdateMPS",
                     machineAddress, RemoteAccessFailures.DoesNotExist,
                     String.Empty);
                }
            }
            catch (RemoteAccessManageabiltyException rAMe)
            {
                throw new RemoteAccessManageabiltyException(rAMe.Message,
                        "UpdateMPS",
                        rAMe.MachineOrigin,
                        rAMe.Failure,
                        rAMe.Tip,
                        rAMe);
            }
        }

        /// <summary>
        /// Deletes the rule first, then tries to delete up to two external and two internal servers
        /// it referenced. Each removal failure is only written to the console, so a server still
        /// used by another trigger survives; RemoveMPS reports that case as a locking problem.
        /// </summary>
        public void RemoveTrigger(TriggerType triggerType)
        {
            IManagedReference remoteAccessPolicyRuleRef;
            List<IManagedReference> externalManagementPresenceRemoteSAPRef;
            List<IManagedReference> internalManagementPresenceRemoteSAPRef;
            // Throws DoesNotExist if no rule of this type exists, before any server is touched.
            RemoveTrigger(triggerType, out remoteAccessPolicyRuleRef, out externalManagementPresenceRemoteSAPRef, out internalManagementPresenceRemoteSAPRef);
            if (externalManagementPresenceRemoteSAPRef.Count > 0)
            {
                try
                {
                    // A server of type Both is in the external and the internal list, so after it
                    // is deleted here its second removal attempt below fails and is only logged.
                    RemoveMPS(externalManagementPresenceRemoteSAPRef[0]);
                }
                catch (RemoteAccessManageabiltyException rMe)
                {
                    Console.WriteLine("Note that the requested MPS was not deleted: " + rMe.Message);
                }
                if (externalManagementPresenceRemoteSAPRef.Count > 1)
                {
                    try
                    {
                        RemoveMPS(externalManagementPresenceRemoteSAPRef[1]);
                    }
                    catch (RemoteAccessManageabiltyException rMe)
                    {
                        Console.WriteLine("Note that the requested MPS was not deleted: " + rMe.Message);
                    }
                }
            }
            if (internalManagementPresenceRemoteSAPRef.Count > 0)
            {
                try
                {
                    RemoveMPS(internalManagementPresenceRemoteSAPRef[0]);
                }
                catch (RemoteAccessManageabiltyException rMe)
                {
                    Console.WriteLine("Note that the requested MPS was not deleted: " + rMe.Message);
                }
                if (internalManagementPresenceRemoteSAPRef.Count > 1)
                {
                    try
                    {
                        RemoveMPS(internalManagementPresenceRemoteSAPRef[1]);
                    }
                    catch (RemoteAccessManageabiltyException rMe)
                    {
                        Console.WriteLine("Note that the requested MPS was not deleted: " + rMe.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Lists every server's address and then calls GetSelectedMPSDetails for each one, which
        /// enumerates the whole collection again; n servers cost about n + 1 enumerations.
        /// </summary>
        public List<MPS> GetAllMPSsDetails()
        {
            List<MPS> MPSsList = new List<MPS>();
            IManagedReference mpsCollectionRef = Connection.NewReference("AMT_ManagementPresenceRemoteSAP");

            try
            {
                // Enumeration returns every instance of the class; the SelectorFilter dialect is
                // given with a null filter.
                foreach (IWsmanItem obj in mpsCollectionRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    MPSsList.Add(GetSelectedMPSDetails(obj.Object.GetProperty("AccessInfo").ToString()));
                }
            }
            catch (WsmanUnreachableException e)
            {
                // An unreachable error carrying the no-route message, or one from a device whose
                // major.minor string Utils.CompareVersions ranks below "5.0", is swallowed, and
                // the servers read so far are returned. Any other unreachable error becomes
                // GeneralError.
                if (!e.Message.Contains(NO_ROUTE_EXCEPTION_MESSAGE))
                {
                    if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString(), "5.0") >= 0)
                        throw new RemoteAccessManageabiltyException("Failed to get MPSs details",
                            "GetAllMPSsDetails",
                            machineAddress,
                            RemoteAccessFailures.GeneralError,
                            "Check the connection with the Intel AMT machine", e);
                }
            }
            catch (Exception e)
            {
                // Any other failure, including a RemoteAccessManageabiltyException from
                // GetSelectedMPSDetails, is wrapped as GeneralError with the connection tip.
                throw new RemoteAccessManageabiltyException("Failed to get MPSs details",
                    "GetAllMPSsDetails",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    "Check the connection with the Intel AMT machine", e);
            }
            return MPSsList;
        }

        /// <summary>
        /// Each association row links one rule (PolicySet) to one server (ManagedElement) with an
        /// MpsType, so a rule with three servers yields three rows, which are merged into one
        /// Trigger here.
        /// </summary>
        public List<Trigger> GetAllTriggersDetails()
        {
            // One slot per Trigger value 0 to 2, indexed by the rule's Trigger property. A value
            // of 3 or more throws IndexOutOfRangeException, which the last catch turns into
            // GeneralError.
            PrimaryTriggerDetails[] primaryTriggerDetails = new PrimaryTriggerDetails[3];

            List<Trigger> triggerList = new List<Trigger>();
            IManagedReference remoteAccessPolicyRef = Connection.NewReference("AMT_RemoteAccessPolicyAppliesToMPS");
            try
            {
                foreach (IWsmanItem obj in remoteAccessPolicyRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    MpsType MpsType = (MpsType)(Int32.Parse(obj.Object.GetProperty("MpsType").ToString()));
                    // The rule and the server are fetched with Get() for every row, so each row
                    // costs two extra calls.
                    IManagedInstance remoteAccessPolicyRuleInstance = obj.Object.GetProperty("PolicySet").Ref.Get();

                    IManagedInstance remoteAccessManagementServerInstance = obj.Object.GetProperty("ManagedElement").Ref.Get();
                    UInt16 index = Convert.ToUInt16(remoteAccessPolicyRuleInstance.GetProperty("Trigger").ToString());
                    // A null rule instance marks an empty slot: the first row of a trigger type
                    // stores its rule and creates the address lists, and later rows only add
                    // addresses. Writing through primaryTriggerDetails[index] changes the array
                    // element itself, because an array element of struct type is a variable, not a
                    // copy.
                    if (primaryTriggerDetails[index].remoteAccessPolicyRuleInstance == null)
                    {
                        primaryTriggerDetails[index].remoteAccessPolicyRuleInstance = remoteAccessPolicyRuleInstance;
                        primaryTriggerDetails[index].MPSsAddress = new List<string>();
                        primaryTriggerDetails[index].internalMPSsAddress = new List<string>();
                        // Both puts the same address into the external list and the internal list.
                        if (MpsType == MpsType.External || MpsType.Both == MpsType)
                        {
                            primaryTriggerDetails[index].MPSsAddress.Add(remoteAccessManagementServerInstance.GetProperty("AccessInfo").ToString());
                        }
                        if (MpsType.Internal == MpsType || MpsType.Both == MpsType)
                        {
                            primaryTriggerDetails[index].internalMPSsAddress.Add(remoteAccessManagementServerInstance.GetProperty("AccessInfo").ToString());
                        }
                    }
                    else
                    {
                        // Same sorting by MpsType for the further rows of an already seen trigger
                        // type.
                        if (MpsType == MpsType.External || MpsType.Both == MpsType)
                        {
                            primaryTriggerDetails[index].MPSsAddress.Add(remoteAccessManagementServerInstance.GetProperty("AccessInfo").ToString());
                        }
                        if (MpsType.Internal == MpsType || MpsType.Both == MpsType)
                        {
                            primaryTriggerDetails[index].internalMPSsAddress.Add(remoteAccessManagementServerInstance.GetProperty("AccessInfo").ToString());
                        }
                    }

                }
                // Triggers come out ordered by Trigger value, not by enumeration order; empty
                // slots are skipped, so a device with no rules gives an empty list.
                for (Int32 i = 0; i < 3; i++)
                {
                    if (primaryTriggerDetails[i].remoteAccessPolicyRuleInstance != null)
                    {
                        // Only the first two addresses of each list reach the Trigger; GetTrigger
                        // ignores the rest.
                        Trigger trigger = GetTrigger(primaryTriggerDetails[i].remoteAccessPolicyRuleInstance, primaryTriggerDetails[i].MPSsAddress, primaryTriggerDetails[i].internalMPSsAddress);
                        triggerList.Add(trigger);
                    }
                }
            }
            catch (WsmanUnreachableException e)
            {
                // Same swallow rule as in GetAllMPSsDetails, but the exception comes from the
                // enumeration loop, so the building loop never ran and an empty list is returned.
                if (!e.Message.Contains(NO_ROUTE_EXCEPTION_MESSAGE))
                {
                    if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString(), "5.0") >= 0)
                        throw new RemoteAccessManageabiltyException("Failed to update the MPS parameters",
                            "UpdateMPS",
                            machineAddress,
                            RemoteAccessFailures.GeneralError,
                            String.Empty, e);
                }
            }
            catch (RemoteAccessManageabiltyException rEx)
            {
                // A RemoteAccessManageabiltyException from GetTrigger keeps its failure code and
                // tip but gets this method's message.
                throw new RemoteAccessManageabiltyException("Failed to get triggers collection",
                    "GetAllTriggersDetails",
                    machineAddress,
                    rEx.Failure,
                    rEx.Tip, rEx);
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to get triggers collection",
                    "GetAllTriggersDetails",
                    machineAddress,
                    RemoteAccessFailures.GeneralError,
                    String.Empty, e);
            }
            return triggerList;
        }

        /// <summary>
        /// Scans all servers, comparing AccessInfo with mpsAddress by culture-sensitive
        /// String.CompareTo, where 0 means equal. The first match is read together with its
        /// credential context.
        /// </summary>
        public MPS GetSelectedMPSDetails(String mpsAddress)
        {
            Boolean isMpsExist = false;
            MPS outMPS = new MPS();
            IManagedReference remoteAccessManagementServerRef = Connection.NewReference("AMT_ManagementPresenceRemoteSAP");
            IManagedReference remoteAccessCredentialContextRef = Connection.NewReference("AMT_RemoteAccessCredentialContext");
            try
            {
                foreach (IWsmanItem obj in remoteAccessManagementServerRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    IManagedInstance remoteAccessManagementServerInstance = obj.Object;
                    if (remoteAccessManagementServerInstance.GetProperty("AccessInfo").ToString().CompareTo(mpsAddress) == 0)
                    {
                        // Narrows the credential-context enumeration to the matching server,
                        // selected by its Name key.
                        remoteAccessCredentialContextRef.AddSelector("ElementProvidingContext", remoteAccessManagementServerInstance.ToReference("Name"));
                        // With several contexts, each pass rebuilds outMPS, so the last one wins.
                        // With none, the body never runs and a default MPS is returned even though
                        // the address matched.
                        foreach (IWsmanItem credentialContext in remoteAccessCredentialContextRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                        {
                            outMPS = new MPS();
                            outMPS.Address = remoteAccessManagementServerInstance.GetProperty("AccessInfo").ToString();
                            outMPS.Port = Convert.ToUInt16(remoteAccessManagementServerInstance.GetProperty("Port").ToString());
                            // AddressFormat and AuthenticationMethod come before CommonName, whose
                            // setter reads AddressFormat.
                            outMPS.AddressFormat = Convert.ToUInt32(remoteAccessManagementServerInstance.GetProperty("InfoFormat").ToString());
                            // An ElementInContext of type AMT_MPSUsernamePassword means password
                            // authentication; any other type is treated as TLSMutual, and its
                            // X509Certificate is read below.
                            outMPS.AuthenticationMethod = credentialContext.Object.GetProperty("ElementInContext").IsA("AMT_MPSUsernamePassword") ? AuthenticationMethod.UserName_Password : AuthenticationMethod.TLSMutual;
                            outMPS.CommonName = remoteAccessManagementServerInstance.GetProperty("CN").ToString();
                            if (credentialContext.Object.GetProperty("ElementInContext").IsA("AMT_MPSUsernamePassword"))
                            {
                                // Only the RemoteID is read back; the password is not filled in.
                                outMPS.Username = credentialContext.Object.GetProperty("ElementInContext").Ref.Get().GetProperty("RemoteID").ToString();
                            }
                            else
                            {
                                // X509Certificate holds the certificate bytes as base64. A
                                // malformed value throws FormatException, which the general catch
                                // reports as a failure to get the MPS details.
                                System.Security.Cryptography.X509Certificates.X509Certificate2 x509Cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(credentialContext.Object.GetProperty("ElementInContext").Ref.Get().GetProperty("X509Certificate").ToString()));
                                outMPS.InternalCertificate = x509Cert;
                            }
                        }
                        isMpsExist = true;
                        break;
                    }
                }
            }
            catch (WsmanUnreachableException)
            {
                // Unlike the other readers, any unreachable error here, including the no-route
                // case, is reported as "There are no MPSs" with no inner exception.
                throw new RemoteAccessManageabiltyException("There are no MPSs",
                    "GetMPSDetails",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    String.Empty);
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to get the requested MPS details",
                    "GetMPSDetails",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    "Check the connection with the Intel AMT machine", e);
            }
            // Checked after the try, so this DoesNotExist error is not rewrapped as GeneralError
            // by the general catch.
            if (!isMpsExist)
            {
                throw new RemoteAccessManageabiltyException("There is no MPS with the inserted address",
                    "GetMPSDetails",
                    machineAddress, RemoteAccessFailures.DoesNotExist,
                    String.Empty);
            }
            return outMPS;
        }

        /// <summary>
        /// Returns null, not an exception, when no rule of the given type exists. Each address list
        /// always gets two entries, null where the rule has fewer servers, so GetTrigger fills both
        /// slots.
        /// </summary>
        public Trigger GetTriggerDetalis(TriggerType triggerType)
        {
            Trigger outTrigger = null;
            IManagedReference remoteAccessPolicyRuleRef;
            List<String> MPSsAddress = new List<String>();
            List<String> internalMPSsAddress = new List<String>();
            try
            {
                List<IManagedReference> externalManagementPresenceRemoteSAPRef;
                List<IManagedReference> internalManagementPresenceRemoteSAPRef;
                // The four-list overload separates external from internal servers, which
                // GetTrigger needs to fill the two address arrays.
                GetSelectedTriggerRef(triggerType, out remoteAccessPolicyRuleRef, out externalManagementPresenceRemoteSAPRef, out internalManagementPresenceRemoteSAPRef);
                if (remoteAccessPolicyRuleRef != null)
                {
                    IManagedInstance getReturn;
                    getReturn = remoteAccessPolicyRuleRef.Get();

                    // Each referenced server is fetched with Get() to read its AccessInfo, costing
                    // one extra call per server.
                    MPSsAddress.Add(externalManagementPresenceRemoteSAPRef.Count >= 1 ? externalManagementPresenceRemoteSAPRef[0].Get().GetProperty("AccessInfo").ToString() : null);
                    MPSsAddress.Add(externalManagementPresenceRemoteSAPRef.Count == 2 ? externalManagementPresenceRemoteSAPRef[1].Get().GetProperty("AccessInfo").ToString() : null);
                    internalMPSsAddress.Add(internalManagementPresenceRemoteSAPRef.Count >= 1 ? internalManagementPresenceRemoteSAPRef[0].Get().GetProperty("AccessInfo").ToString() : null);
                    internalMPSsAddress.Add(internalManagementPresenceRemoteSAPRef.Count == 2 ? internalManagementPresenceRemoteSAPRef[1].Get().GetProperty("AccessInfo").ToString() : null);
                    outTrigger = GetTrigger(getReturn, MPSsAddress, internalMPSsAddress);
                }
            }
            catch (RemoteAccessManageabiltyException rAMe)
            {
                // The caught exception's machine origin is kept, while its message is replaced
                // with this method's own.
                throw new RemoteAccessManageabiltyException("Failed to get the requested trigger details",
                    "GetTriggerDetails",
                    rAMe.MachineOrigin,
                    rAMe.Failure,
                    rAMe.Tip, rAMe);
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to get the requested trigger details",
                    "GetTriggerDetails",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    "Check the connection with the Intel AMT machine", e);
            }
            return outTrigger;
        }

        /// <summary>
        /// Invokes CloseRemoteAccessConnection on the remote access service. Communication failures
        /// and a nonzero ReturnValue both throw GeneralError; only the first carries an inner
        /// exception.
        /// </summary>
        public void CloseRemoteAccessConnection()
        {
            UInt32 returnValue;
            try
            {
                IManagedReference remoteAccessServiceRef = Connection.NewReference("SELECT * FROM AMT_RemoteAccessService WHERE Name='Intel(r) AMT Remote Access Service'");
                IManagedInstance inputParams = remoteAccessServiceRef.CreateMethodInput("CloseRemoteAccessConnection");
                inputParams = remoteAccessServiceRef.InvokeMethod(inputParams);
                returnValue = Convert.ToUInt32(inputParams.GetProperty("ReturnValue").ToString());
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to close the remote access connection",
                    "CloseRemoteAccessConnection",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    String.Empty, e);
            }
            // Checked outside the try so that this exception is not caught and wrapped a second
            // time.
            if (returnValue != 0)
            {
                throw new RemoteAccessManageabiltyException("Failed to close the remote access connection",
                    "CloseRemoteAccessConnection",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    String.Empty);
            }
        }
        #endregion

        #region Functions for Use Internally

        /// <summary>
        /// This method attempt to create and conifigure an MPS
        /// </summary>
        /// <param name="mps">
        /// +-------------+---------------------------------+
        /// |Type         |MPS                              |
        /// +-------------+---------------------------------+
        /// |Range        |NA                               |
        /// +-------------+---------------------------------+
        /// |Description  |The MPS that need to be created  |
        /// +-------------+---------------------------------+
        /// </param>
        /// <returns>
        /// +-------------+------------------------------+
        /// |Type         |IManagedReference             |
        /// +-------------+------------------------------+
        /// |Range        |NA                            |
        /// +-------------+------------------------------+
        /// |Description  |The created MPS               |
        /// +-------------+------------------------------+
        /// </returns>
        private IManagedReference CreateMPS(MPS mps)
        {
            // Builds the AddMpServer input from mps; on success the device returns the new
            // server's reference in MpServer. On the nonzero-status paths below, a certificate
            // added here for TLSMutual is removed again when the certificate manager reported it
            // as temporary.
            IManagedReference remoteAccessService = Connection.NewReference("SELECT * FROM AMT_RemoteAccessService WHERE Name='Intel(r) AMT Remote Access Service'");
            IManagedInstance inputParams = remoteAccessService.CreateMethodInput("AddMpServer");
            String certificateInstanceID = String.Empty;
            Boolean isTemporaryCertificate = false;
            inputParams.SetProperty("AccessInfo", mps.Address);
            inputParams.SetProperty("InfoFormat", mps.AddressFormat.ToString());
            inputParams.SetProperty("Port", mps.Port.ToString());
            // The authentication enum is sent as its numeric value.
            inputParams.SetProperty("AuthMethod", ((uint)mps.AuthenticationMethod).ToString());
            if (mps.AuthenticationMethod == AuthenticationMethod.TLSMutual)
            {
                // Adds mps.Certificate through the certificate manager and gets back its handle;
                // isTemporaryCertificate decides below whether a failure removes it again.
                certificateInstanceID = amtInstanceManager.ConfigManager.CertificateManagementManager.AddCertificateWithRetHandle(mps.Certificate, out isTemporaryCertificate);
                // The certificate is named by an InstanceID that ends in "Handle: " followed by
                // the handle; RemoveMPS later cuts the handle back out of that text.
                IManagedReference instanceIdRef = Connection.NewReference(("SELECT * FROM AMT_PublicKeyCertificate WHERE InstanceID='Intel(r) AMT Certificate: Handle: " + certificateInstanceID + "'"));
                inputParams.SetProperty("Certificate", instanceIdRef);
            }
            else
            {
                // Username and password are only sent when authentication is not TLSMutual; no
                // certificate is added in that case.
                inputParams.SetProperty("Username", mps.Username);
                inputParams.SetProperty("Password", mps.Password);
            }
            if (mps.AddressFormat != FQDN_FORMAT)
            {
                inputParams.SetProperty("CN", mps.CommonName);
            }
            inputParams = remoteAccessService.InvokeMethod(inputParams);
            UInt32 returnValue = Convert.ToUInt32(inputParams.GetProperty("ReturnValue").ToString());
            if (returnValue == 0)
            {
                return inputParams.GetProperty("MpServer").Ref;
            }
            else if (returnValue == (uint)PT_STATUS.PT_STATUS_MAX_LIMIT_REACHED)
            {
                // On the device's max-limit status, SearchUnusedMPS deletes one server that no
                // rule uses and retries creation. The returned reference is the newly created
                // server, not the deleted one.
                IManagedReference unUsedMpsRef = SearchUnusedMPS(mps);
                if (unUsedMpsRef != null)
                {
                    return unUsedMpsRef;
                }
                else
                {
                    // When no server is unused, a temporary certificate is removed and
                    // MPSMaxLimitReached is thrown; the private UpdateMPS catches that code to
                    // fall back to UpdateMPSWithMaxLimit.
                    if (isTemporaryCertificate)
                    {
                        amtInstanceManager.ConfigManager.CertificateManagementManager.RemoveCertificate(certificateInstanceID);
                    }
                    throw new RemoteAccessManageabiltyException("Reached the max limit of MPSs",
                        "CreateMPS",
                        machineAddress, RemoteAccessFailures.MPSMaxLimitReached,
                        String.Empty);
                }
            }
            else
            {
                if (isTemporaryCertificate)
                {
                    amtInstanceManager.ConfigManager.CertificateManagementManager.RemoveCertificate(certificateInstanceID);
                }
                // An invalid-parameter status with a client certificate is split by HasPrivateKey
                // on the certificate handle: a certificate with a key gives InvalidParameters, one
                // without gives InvalidCertificate.
                if (returnValue == (uint)PT_STATUS.PT_STATUS_INVALID_PARAMETER && mps.AuthenticationMethod == AuthenticationMethod.TLSMutual)
                {
                    if (amtInstanceManager.ConfigManager.CertificateManagementManager.HasPrivateKey(certificateInstanceID))
                    {
                        throw new RemoteAccessManageabiltyException("Failed to create a new MPS",
                        "CreateMPS",
                        machineAddress, RemoteAccessFailures.InvalidParameters,
                        String.Empty);
                    }
                    else
                    {
                        throw new RemoteAccessManageabiltyException("Must provide a client certificate with a private key",
                            "CreateMPS",
                            machineAddress, RemoteAccessFailures.InvalidCertificate,
                            String.Empty);
                    }
                }
                throw new RemoteAccessManageabiltyException("Failed to create a new MPS",
                        "CreateMPS",
                        machineAddress, RemoteAccessFailures.GeneralError,
                        String.Empty);
            }
        }

        /// <summary>
        /// GetMPSRef method search the existing MPS with input address
        /// </summary>
        /// <param name="mpsAddress">
        /// +-------------+----------------------------------------+
        /// |Type         |String                                  |
        /// +-------------+----------------------------------------+
        /// |Range        |NA                                      |
        /// +-------------+----------------------------------------+
        /// |Description  |The MPS address                         |
        /// +-------------+----------------------------------------+
        /// </param>
        /// <returns>
        /// +-------------+-------------------------------------------+
        /// |Type         |IManagedReference                          |
        /// +-------------+-------------------------------------------+
        /// |Range        |NA                                         |
        /// +-------------+-------------------------------------------+
        /// |Description  |The reference of the MPS if exist          |
        /// +-------------+-------------------------------------------+
        /// </returns>
        private IManagedReference GetMPSRef(String mpsAddress)
        {
            // Enumerates all servers and returns the first whose AccessInfo equals mpsAddress, or
            // null. Callers use null to choose between creating a server and reusing one.
            IManagedReference managementPresenceRemoteSAPRef = Connection.NewReference("AMT_ManagementPresenceRemoteSAP");
            try
            {
                foreach (IWsmanItem obj in managementPresenceRemoteSAPRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    // The returned reference is keyed by these four properties, the form that is
                    // later used as a selector and for Delete.
                    managementPresenceRemoteSAPRef = obj.Object.ToReference("Name SystemName CreationClassName SystemCreationClassName");
                    if (managementPresenceRemoteSAPRef.Get().GetProperty("AccessInfo").ToString().CompareTo(mpsAddress) == 0)
                    {
                        return managementPresenceRemoteSAPRef;
                    }
                }
            }
            catch (WsmanUnreachableException e)
            {
                // Same swallow rule as above; null is then returned, which callers read as "no
                // such server" and may go on to create one.
                if (!e.Message.Contains(NO_ROUTE_EXCEPTION_MESSAGE))
                {
                    if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString(), "5.0") >= 0)
                        throw new RemoteAccessManageabiltyException("Failed to get MPSs Collection",
                                            "GetMPSReference",
                                            machineAddress,
                                            RemoteAccessFailures.GeneralError,
                                            "Check the connetion with the Intel AMT platform", e);
                }
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to get MPSs Collection",
                                "GetMPSReference",
                                machineAddress,
                                RemoteAccessFailures.GeneralError,
                                "Check the connetion with the Intel AMT platform", e);
            }
            return null;
        }

        /// <summary>
        /// Resolves the external and internal server groups of mpsList into a TriggerData. Within
        /// each group that is present, the primary is required and the secondary is optional.
        /// </summary>
        private TriggerData CreateOrUpdateTriggerMPSs(Trigger trigger, MPSList mpsList)
        {
            TriggerData toReturn = new TriggerData();

            // The trigger is stored in the data so that UpdateMPSWithMaxLimit can recreate it from
            // the same record.
            toReturn._trigger = trigger;

            try
            {
                if (mpsList.HasExternal)
                {
                    // Passing a field of the local struct as out writes that field directly, since
                    // toReturn is a variable and not a copy.
                    toReturn._newExternalPrimaryMps = CreateOrUpdateSingleMpsReference(mpsList.External.PrimaryMps, out toReturn._externalPrimaryReference);
                    if (mpsList.External.SecondaryMps != null)
                    {
                        toReturn._newExternalSecondaryMps = CreateOrUpdateSingleMpsReference(mpsList.External.SecondaryMps.Value, out toReturn._externalSecondaryReference);
                    }
                }
                if (mpsList.HasInternal)
                {
                    toReturn._newInternalPrimaryMps = CreateOrUpdateSingleMpsReference(mpsList.Internal.PrimaryMps, out toReturn._internalPrimaryReference);
                    if (mpsList.Internal.SecondaryMps != null)
                    {
                        toReturn._newInternalSecondaryMps = CreateOrUpdateSingleMpsReference(mpsList.Internal.SecondaryMps.Value, out toReturn._internalSecondaryReference);
                    }
                }
            }
            catch (RemoteAccessManageabiltyException rAMe)
            {
                // On failure, servers created before the failing one are deleted again; roles not
                // yet reached still have false flags, so nothing else is touched. The rethrow
                // keeps the caught exception's inner exception rather than the caught exception
                // itself.
                RemoveNewMps(toReturn._externalPrimaryReference,
                            toReturn._newExternalPrimaryMps,
                            toReturn._externalSecondaryReference,
                            toReturn._newExternalSecondaryMps);
                RemoveNewMps(toReturn._internalPrimaryReference,
                            toReturn._newInternalPrimaryMps,
                            toReturn._internalSecondaryReference,
                            toReturn._newInternalSecondaryMps);
                throw new RemoteAccessManageabiltyException(rAMe.Message,
                      "CreateOrUpdateMPSs",
                      machineAddress,
                      rAMe.Failure,
                      rAMe.Tip,
                      rAMe.InnerException);
            }

            return toReturn;
        }

        /// <summary>
        /// Reuses an existing server with the same address as it is, without applying mps's other
        /// settings, and returns false. Only a newly created server returns true and so becomes
        /// eligible for cleanup.
        /// </summary>
        private bool CreateOrUpdateSingleMpsReference(MPS mps, out IManagedReference managementPresenceRemoteSAPRef)
        {
            managementPresenceRemoteSAPRef = null;
            managementPresenceRemoteSAPRef = GetMPSRef(mps.Address);
            if (managementPresenceRemoteSAPRef == null)
            {
                managementPresenceRemoteSAPRef = CreateMPS(mps);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports true only for servers created here. A primary that is missing both from
        /// primaryMPS and from the server named in the trigger's slot 0 throws DoesNotExist before
        /// any secondary is handled.
        /// </summary>
        private void CreateOrUpdateMPSs(Trigger trigger,
            MPS? primaryMPS,
            MPS? secondaryMPS,
            out IManagedReference primaryManagementPresenceRemoteSAPRef,
            out bool newPrimaryMps,
            out IManagedReference secondaryManagementPresenceRemoteSAPRef,
            out bool newSecondaryMps)
        {
            // Create/Get the requested MPS/s for trigger creation
            newPrimaryMps = newSecondaryMps = false;
            if (primaryMPS != null)
            {
                try
                {
                    newPrimaryMps = CreateOrUpdateSingleMPS(primaryMPS.Value, out primaryManagementPresenceRemoteSAPRef);
                }
                catch (RemoteAccessManageabiltyException rAMe)
                {
                    throw new RemoteAccessManageabiltyException(rAMe.Message,
                          "CreateOrUpdateMPSs",
                          machineAddress,
                          rAMe.Failure,
                          rAMe.Tip,
                          rAMe.InnerException);
                }
            }
            else
            {
                // The trigger must name the existing server in slot 0 when no primaryMPS is given;
                // a null or unknown address finds nothing and throws.
                primaryManagementPresenceRemoteSAPRef = GetMPSRef(trigger.MPServersAddress[0]);
                if (primaryManagementPresenceRemoteSAPRef == null)
                    throw new RemoteAccessManageabiltyException("MPS with " + trigger.MPServersAddress[0] + " does not exist",
                                            "CreateTrigger",
                                            machineAddress,
                                            RemoteAccessFailures.DoesNotExist,
                                            String.Empty);
            }
            if (secondaryMPS != null)
            {
                try
                {
                    newSecondaryMps = CreateOrUpdateSingleMPS(secondaryMPS.Value, out secondaryManagementPresenceRemoteSAPRef);
                }
                catch (RemoteAccessManageabiltyException rAMe)
                {
                    throw new RemoteAccessManageabiltyException(rAMe.Message,
                          "CreateOrUpdateMPSs",
                          machineAddress,
                          rAMe.Failure,
                          rAMe.Tip,
                          rAMe.InnerException);
                }
            }
            else if (!(String.IsNullOrEmpty(trigger.MPServersAddress[1])))
            {
                // With no secondaryMPS, a non-empty slot 1 address must name an existing server.
                secondaryManagementPresenceRemoteSAPRef = GetMPSRef(trigger.MPServersAddress[1]);
                if (secondaryManagementPresenceRemoteSAPRef == null)
                    throw new RemoteAccessManageabiltyException("MPS with " + trigger.MPServersAddress[1] + " does not exist",
                                            "CreateTrigger",
                                            machineAddress,
                                            RemoteAccessFailures.DoesNotExist,
                                            String.Empty);
            }
            else
            {
                // An empty slot 1 leaves the secondary null, so only one MpServer value is sent.
                secondaryManagementPresenceRemoteSAPRef = null;
            }
        }

        /// <summary>
        /// Unlike CreateOrUpdateSingleMpsReference, an existing server is replaced through the
        /// private UpdateMPS, which returns a different reference. False is still returned, so a
        /// later trigger failure does not delete that replacement.
        /// </summary>
        private Boolean CreateOrUpdateSingleMPS(MPS mps, out IManagedReference ManagementPresenceRemoteSAPRef)
        {
            ManagementPresenceRemoteSAPRef = GetMPSRef(mps.Address);
            if (ManagementPresenceRemoteSAPRef != null)
            {
                ManagementPresenceRemoteSAPRef = UpdateMPS(ManagementPresenceRemoteSAPRef, mps);
                return false;
            }

            ManagementPresenceRemoteSAPRef = CreateMPS(mps);
            return true;
        }

        //This private method is used to create trigger
        private void CreateTrigger(Trigger trigger, TriggerData triggerData)
        {
            // Sends the trigger type, the lifetime in seconds and, for periodic triggers, the
            // packed interval. For example, TunnelLifeTime 5 is sent as "300", and GetTrigger
            // reads it back as 300 / 60 = 5.
            IManagedReference remoteAccessServiceRef = Connection.NewReference("SELECT * FROM AMT_RemoteAccessService WHERE Name='Intel(r) AMT Remote Access Service'");
            IManagedInstance addRemoteAccessPolicyRuleInputParams = remoteAccessServiceRef.CreateMethodInput("AddRemoteAccessPolicyRule");

            //Set trigger type
            addRemoteAccessPolicyRuleInputParams.SetProperty("Trigger", ((uint)trigger.TriggerType).ToString());
            //Set tunnel life time
            addRemoteAccessPolicyRuleInputParams.SetProperty("TunnelLifeTime", (trigger.TunnelLifeTime * 60).ToString());
            //Set periodic trigger, periodic interval/daily interval
            PeriodicTrigger periodicTrigger = trigger as PeriodicTrigger;
            if (periodicTrigger != null)
            {
                // PeriodicInterval wins when it is set. Otherwise DailyInterval.Value is read,
                // which throws InvalidOperationException when neither is set, before any device
                // call.
                addRemoteAccessPolicyRuleInputParams.SetProperty("ExtendedData", periodicTrigger.PeriodicInterval != null ? ConvertTimeSpanToBase64(periodicTrigger.PeriodicInterval.Value) : ConvertDailyIntervalToBase64(periodicTrigger.DailyInterval.Value));
            }

            //Set first mps 
            addRemoteAccessPolicyRuleInputParams.SetProperty("MpServer", triggerData._externalPrimaryReference);
            //Set secondary mps
            if (triggerData._externalSecondaryReference != null)
            {
                // AddProperty adds the second reference as another MpServer value next to the
                // first.
                addRemoteAccessPolicyRuleInputParams.AddProperty("MpServer", triggerData._externalSecondaryReference);
            }

            //Set first in mps 
            addRemoteAccessPolicyRuleInputParams.SetProperty("InternalMpServer", triggerData._internalPrimaryReference);
            //Set secondary in mps
            if (triggerData._internalSecondaryReference != null)
            {
                // Same for InternalMpServer, filled from the internal references of the MPSList
                // path.
                addRemoteAccessPolicyRuleInputParams.AddProperty("InternalMpServer", triggerData._internalSecondaryReference);
            }

            UInt32 returnValue;
            try
            {
                // A transport failure deletes the servers flagged as new in triggerData before
                // throwing GeneralError with the cause.
                addRemoteAccessPolicyRuleInputParams = remoteAccessServiceRef.InvokeMethod(addRemoteAccessPolicyRuleInputParams);
            }
            catch (Exception e)
            {
                RemoveNewMps(triggerData._externalPrimaryReference,
                            triggerData._newExternalPrimaryMps,
                            triggerData._externalSecondaryReference,
                            triggerData._newExternalSecondaryMps);
                RemoveNewMps(triggerData._internalPrimaryReference,
                            triggerData._newInternalPrimaryMps,
                            triggerData._internalSecondaryReference,
                            triggerData._newInternalSecondaryMps);
                throw new RemoteAccessManageabiltyException("Failed to create the " + trigger.TriggerType.ToString() + " trigger",
                "CreateTrigger",
                machineAddress, RemoteAccessFailures.GeneralError,
                String.Empty, e);
            }
            returnValue = Convert.ToUInt32(addRemoteAccessPolicyRuleInputParams.GetProperty("ReturnValue").ToString());
            // A nonzero status also cleans up the flagged servers first; only the duplicate status
            // gets its own failure code, and any other status gives GeneralError.
            if (returnValue != 0)
            {
                RemoveNewMps(triggerData._externalPrimaryReference,
                    triggerData._newExternalPrimaryMps,
                    triggerData._externalSecondaryReference,
                    triggerData._newExternalSecondaryMps);
                RemoveNewMps(triggerData._internalPrimaryReference,
                    triggerData._newInternalPrimaryMps,
                    triggerData._internalSecondaryReference,
                    triggerData._newInternalSecondaryMps);
                // A duplicate means a rule with exactly these settings already exists.
                if (returnValue == (uint)PT_STATUS.PT_STATUS_DUPLICATE)
                    throw new RemoteAccessManageabiltyException("Duplicate triggers. Cannot request exactly the same trigger twice",
                    "CreateTrigger",
                    machineAddress, RemoteAccessFailures.DuplicateTrigger,
                    String.Empty);
                throw new RemoteAccessManageabiltyException("Failed to create the " + trigger.TriggerType.ToString() + " trigger",
                    "CreateTrigger",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    String.Empty);
            }
        }

        //This private method is used to create trigger
        private void CreateTrigger(Trigger trigger,
            IManagedReference primaryManagementPresenceRemoteSAPRef,
            Boolean newPrimaryMps,
            IManagedReference secondaryManagementPresenceRemoteSAPRef,
            Boolean newSecondaryMps)
        {
            // External-only variant: no InternalMpServer is sent, and cleanup uses the two
            // newPrimaryMps and newSecondaryMps flags.
            IManagedReference remoteAccessServiceRef = Connection.NewReference("SELECT * FROM AMT_RemoteAccessService WHERE Name='Intel(r) AMT Remote Access Service'");
            IManagedInstance addRemoteAccessPolicyRuleInputParams = remoteAccessServiceRef.CreateMethodInput("AddRemoteAccessPolicyRule");

            //Set trigger type
            addRemoteAccessPolicyRuleInputParams.SetProperty("Trigger", ((uint)trigger.TriggerType).ToString());
            //Set tunnel life time
            addRemoteAccessPolicyRuleInputParams.SetProperty("TunnelLifeTime", (trigger.TunnelLifeTime * 60).ToString());
            //Set periodic trigger, periodic interval/daily interval
            PeriodicTrigger periodicTrigger = trigger as PeriodicTrigger;
            if (periodicTrigger != null)
            {
                addRemoteAccessPolicyRuleInputParams.SetProperty("ExtendedData", periodicTrigger.PeriodicInterval != null ? ConvertTimeSpanToBase64(periodicTrigger.PeriodicInterval.Value) : ConvertDailyIntervalToBase64(periodicTrigger.DailyInterval.Value));
            }
            //Set first mps 
            addRemoteAccessPolicyRuleInputParams.SetProperty("MpServer", primaryManagementPresenceRemoteSAPRef);
            //Set secondary mps
            if (secondaryManagementPresenceRemoteSAPRef != null)
            {
                addRemoteAccessPolicyRuleInputParams.AddProperty("MpServer", secondaryManagementPresenceRemoteSAPRef);
            }

            UInt32 returnValue;
            try
            {
                addRemoteAccessPolicyRuleInputParams = remoteAccessServiceRef.InvokeMethod(addRemoteAccessPolicyRuleInputParams);
            }
            catch (Exception e)
            {
                // Only a server flagged as new is deleted; a server that existed before this call
                // stays for the rules that may use it.
                RemoveNewMps(primaryManagementPresenceRemoteSAPRef, newPrimaryMps, secondaryManagementPresenceRemoteSAPRef, newSecondaryMps);
                throw new RemoteAccessManageabiltyException("Failed to create the " + trigger.TriggerType.ToString() + " trigger",
                "CreateTrigger",
                machineAddress, RemoteAccessFailures.GeneralError,
                String.Empty, e);
            }
            returnValue = Convert.ToUInt32(addRemoteAccessPolicyRuleInputParams.GetProperty("ReturnValue").ToString());
            if (returnValue != 0)
            {
                RemoveNewMps(primaryManagementPresenceRemoteSAPRef, newPrimaryMps, secondaryManagementPresenceRemoteSAPRef, newSecondaryMps);
                // A duplicate means a rule with exactly these settings already exists.
                if (returnValue == (uint)PT_STATUS.PT_STATUS_DUPLICATE)
                    throw new RemoteAccessManageabiltyException("Duplicate triggers. Cannot request exactly the same trigger twice",
                    "CreateTrigger",
                    machineAddress, RemoteAccessFailures.DuplicateTrigger,
                    String.Empty);
                throw new RemoteAccessManageabiltyException("Failed to create the " + trigger.TriggerType.ToString() + " trigger",
                    "CreateTrigger",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    String.Empty);
            }
        }

        //This method remove the new created MPSs if exist
        private void RemoveNewMps(IManagedReference primaryManagementPresenceRemoteSAPRef,
            Boolean newPrimaryMps,
            IManagedReference secondaryManagementPresenceRemoteSAPRef,
            Boolean newSecondaryMps)
        {
            // Both removals share one try, so if deleting the primary fails, the secondary is not
            // attempted. The failure is only written to the console, so the caller's own exception
            // is what propagates.
            try
            {
                if (newPrimaryMps && primaryManagementPresenceRemoteSAPRef != null)
                {
                    RemoveMPS(primaryManagementPresenceRemoteSAPRef);
                }
                if (newSecondaryMps && secondaryManagementPresenceRemoteSAPRef != null)
                {
                    RemoveMPS(secondaryManagementPresenceRemoteSAPRef);
                }
            }
            catch (RemoteAccessManageabiltyException rMe)
            {
                Console.WriteLine("Note that the requested MPS was not deleted: " + rMe.Message);
            }
        }

        //This method replaces the old IManagedReference of a changed MPS with the new one in all the triggers it is used by
        private IManagedReference UpdateMPS(IManagedReference oldMPSRef, MPS newMPSDetails)
        {
            IManagedReference newMPSRef;
            try
            {
                // The replacement server is created while the old one still exists, so the rules
                // can be re-pointed before the old one is deleted and never reference a missing
                // server.
                newMPSRef = CreateMPS(newMPSDetails);
            }
            catch (RemoteAccessManageabiltyException rme)
            {
                // Only MPSMaxLimitReached is recovered; any other failure is rethrown with its
                // code and tip.
                if (rme.Failure == RemoteAccessFailures.MPSMaxLimitReached)
                {
                    // A non-null result is a newly created server that took an unused server's
                    // place, and the flow continues with re-pointing as usual.
                    newMPSRef = SearchUnusedMPS(newMPSDetails);
                    if (newMPSRef == null)
                    {
                        // This path deletes and recreates triggers and the server, so if the new
                        // server cannot be made, the triggers that used the old one stay removed.
                        return UpdateMPSWithMaxLimit(oldMPSRef, newMPSDetails);
                    }
                }
                else
                {
                    throw new RemoteAccessManageabiltyException("Failed to update the requested MPS",
                                        "UpdateMPS",
                                        machineAddress,
                                        rme.Failure,
                                        rme.Tip, rme);
                }
            }
            // Associations whose ManagedElement is the old server are the rules that use it.
            IManagedReference mpsPolicies = Connection.NewReference("AMT_RemoteAccessPolicyAppliesToMPS");
            mpsPolicies.AddSelector("ManagedElement", oldMPSRef);
            try
            {
                try
                {
                    foreach (IWsmanItem obj in mpsPolicies.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                    {
                        IManagedInstance mpsPoliciesInstance = obj.Object;
                        // Only associations to remote access policy rules are rewritten; each one
                        // is Put back with ManagedElement pointing to the new server.
                        if (mpsPoliciesInstance.GetProperty("PolicySet").IsA("AMT_RemoteAccessPolicyRule"))
                        {
                            mpsPolicies = mpsPoliciesInstance.ToReference("PolicySet ManagedElement");
                            mpsPoliciesInstance.SetProperty("ManagedElement", newMPSRef);
                            mpsPolicies.Put(mpsPoliciesInstance);
                        }
                    }
                }
                catch (WsmanUnreachableException rMe)
                {
                    if (!rMe.Message.Contains(NO_ROUTE_EXCEPTION_MESSAGE))
                    {
                        if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString(), "5.0") >= 0)
                            throw new RemoteAccessManageabiltyException("Failed to update the MPS parameters",
                                "UpdateMPS",
                                machineAddress,
                                RemoteAccessFailures.GeneralError,
                                String.Empty, rMe);
                    }
                }
                // The old server is deleted only after every rule has been re-pointed. A failure
                // here, like any in this try, is wrapped as GeneralError while the new server
                // stays.
                RemoveMPS(oldMPSRef);
                return newMPSRef;
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to update the MPS parameters",
                    "UpdateMPS",
                    machineAddress,
                    RemoteAccessFailures.GeneralError,
                    String.Empty, e);
            }
        }

        /// <summary>
        /// Used when no free slot exists. Every trigger that uses the old address is removed and
        /// its server references kept; then the old server is deleted to free a slot, the new one
        /// is created, and the triggers are added again with the matching roles pointing to it.
        /// </summary>
        private IManagedReference UpdateMPSWithMaxLimit(IManagedReference oldMPSRef, MPS newMPSDetails)
        {
            System.Collections.ObjectModel.Collection<TriggerData> storedTriggers = new System.Collections.ObjectModel.Collection<TriggerData>();
            // The address is read before anything is deleted, since afterwards the reference can
            // no longer be fetched.
            var oldMPSAddress = oldMPSRef.Get().GetProperty("AccessInfo").ToString();
            foreach (Trigger trigger in GetAllTriggersDetails())
            {
                TriggerData triggerData = new TriggerData();
                var isTriggerStored = false;
                // Each trigger is removed only on its first matching role; later matches set their
                // flag on the data already returned. For example, a trigger using the old server
                // as external primary and internal primary is removed once and gets two flags.
                if (!String.IsNullOrEmpty(trigger.MPServersAddress[0]) && trigger.MPServersAddress[0].CompareTo(oldMPSAddress) == 0)
                {
                    //External primary mps matching given mps address
                    if (!isTriggerStored)
                    {
                        triggerData = RemoveTriggerAndGetData(trigger);
                        isTriggerStored = true;
                    }
                    triggerData._newExternalPrimaryMps = true;
                }
                if (!String.IsNullOrEmpty(trigger.MPServersAddress[1]) && trigger.MPServersAddress[1].CompareTo(oldMPSAddress) == 0)
                {
                    //External secondary mps matching given mps address
                    if (!isTriggerStored)
                    {
                        triggerData = RemoveTriggerAndGetData(trigger);
                        isTriggerStored = true;
                    }
                    triggerData._newExternalSecondaryMps = true;
                }
                if (!String.IsNullOrEmpty(trigger.InternalMPServersAddress[0]) && trigger.InternalMPServersAddress[0].CompareTo(oldMPSAddress) == 0)
                {
                    //Internal primary mps matching given mps address
                    if (!isTriggerStored)
                    {
                        triggerData = RemoveTriggerAndGetData(trigger);
                        isTriggerStored = true;
                    }
                    triggerData._newInternalPrimaryMps = true;
                }
                if (!String.IsNullOrEmpty(trigger.InternalMPServersAddress[1]) && trigger.InternalMPServersAddress[1].CompareTo(oldMPSAddress) == 0)
                {
                    //Internal secondary mps matching given mps address
                    if (!isTriggerStored)
                    {
                        triggerData = RemoveTriggerAndGetData(trigger);
                        isTriggerStored = true;
                    }
                    triggerData._newInternalSecondaryMps = true;
                }
                if (isTriggerStored == true)
                {
                    // Triggers that do not use the old server are left on the device untouched.
                    storedTriggers.Add(triggerData);
                }
            }
            IManagedReference newMPSRef;
            // Deleting first frees the slot that CreateMPS needs; RemoveMPS also removes the old
            // server's certificate unless certificates are managed manually.
            RemoveMPS(oldMPSRef);
            newMPSRef = CreateMPS(newMPSDetails);
            RemoteAccessManageabiltyException triggerFailure = null;
            foreach (TriggerData triggerData in storedTriggers)
            {
                // A foreach variable is a read-only copy and TriggerData is a struct, so a
                // writable copy is made; changes to tData do not alter storedTriggers.
                TriggerData tData = triggerData;
                if (tData._newExternalPrimaryMps)
                {
                    tData._externalPrimaryReference = newMPSRef;
                }
                if (tData._newExternalSecondaryMps)
                {
                    tData._externalSecondaryReference = newMPSRef;
                }
                if (tData._newInternalPrimaryMps)
                {
                    tData._internalPrimaryReference = newMPSRef;
                }
                if (tData._newInternalSecondaryMps)
                {
                    tData._internalSecondaryReference = newMPSRef;
                }
                // The flags only marked the roles to re-point; cleared, a failure here does not
                // make CreateTrigger's cleanup delete the new server the other triggers need.
                tData._newExternalPrimaryMps = tData._newExternalSecondaryMps = tData._newInternalPrimaryMps = tData._newInternalSecondaryMps = false;
                try
                {
                    // Roles that did not match keep the references captured before the removal, so
                    // those servers are reattached unchanged.
                    CreateTrigger(tData._trigger, tData);
                }
                catch (RemoteAccessManageabiltyException e)
                {
                    // The other stored triggers are still recreated; the first failure is thrown
                    // after them.
                    triggerFailure = triggerFailure ?? e;
                }
            }
            if (triggerFailure != null)
            {
                throw triggerFailure;
            }
            // The reference is looked up again by address instead of returning newMPSRef, so a
            // failed lookup gives null.
            return GetMPSRef(newMPSDetails.Address);
        }

        /// <summary>
        /// Deletes the rule of this trigger's type and returns its server references as they were
        /// before the delete, up to two per list; all new-server flags start false.
        /// </summary>
        private TriggerData RemoveTriggerAndGetData(Trigger trigger)
        {
            TriggerData triggerData = new TriggerData();
            IManagedReference remoteAccessPolicyRuleRef;
            List<IManagedReference> externalMpsSAPRef;
            List<IManagedReference> internalMpsSAPRef;
            RemoveTrigger(trigger.TriggerType, out remoteAccessPolicyRuleRef, out externalMpsSAPRef, out internalMpsSAPRef);
            triggerData._trigger = trigger;
            triggerData._externalPrimaryReference = externalMpsSAPRef.Count > 0 ? externalMpsSAPRef[0] : null;
            triggerData._externalSecondaryReference = externalMpsSAPRef.Count > 1 ? externalMpsSAPRef[1] : null;
            triggerData._internalPrimaryReference = internalMpsSAPRef.Count > 0 ? internalMpsSAPRef[0] : null;
            triggerData._internalSecondaryReference = internalMpsSAPRef.Count > 1 ? internalMpsSAPRef[1] : null;
            return triggerData;
        }

        /// <summary>
        /// Finds the first server that no policy association names, deletes it directly and creates
        /// the requested server in its place; returns null when every server is in use. The direct
        /// Delete does not go through RemoveMPS, so no certificate removal is attempted.
        /// </summary>
        private IManagedReference SearchUnusedMPS(MPS mpsDetails)
        {
            IManagedReference managementPresenceRemoteSAPRef = Connection.NewReference("AMT_ManagementPresenceRemoteSAP");
            foreach (IWsmanItem obj in managementPresenceRemoteSAPRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
            {
                Boolean mpsIsUnused = false;
                managementPresenceRemoteSAPRef = obj.Object.ToReference("Name SystemName CreationClassName SystemCreationClassName");
                var remoteAccessPolicyAppliesToMPSRef = Connection.NewReference("AMT_RemoteAccessPolicyAppliesToMPS");
                remoteAccessPolicyAppliesToMPSRef.AddSelector("ManagedElement", managementPresenceRemoteSAPRef);
                try
                {
                    // HasNext false means no association names this server.
                    if (!remoteAccessPolicyAppliesToMPSRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null).HasNext)
                    {
                        mpsIsUnused = true;
                    }
                }
                catch (WsmanUnreachableException e)
                {
                    if (!e.Message.Contains(NO_ROUTE_EXCEPTION_MESSAGE))
                    {
                        if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString(), "5.0") >= 0)
                            throw new RemoteAccessManageabiltyException("Failed to find unused MPSs",
                                "SearchUnusedMPS",
                                machineAddress,
                                RemoteAccessFailures.GeneralError,
                                String.Empty, e);
                    }
                    // A swallowed unreachable error counts as "no associations", so that server is
                    // treated as unused and deleted.
                    mpsIsUnused = true;
                }

                if (mpsIsUnused == true)
                {
                    managementPresenceRemoteSAPRef.Delete();
                    // If CreateMPS hits the limit again, it calls back into this method, so each
                    // round frees one more unused server until creation succeeds or none is left.
                    return CreateMPS(mpsDetails);
                }
            }
            return null;
        }

        //This method converts the daily interval to string.
        private String ConvertDailyIntervalToBase64(DailyInterval dailyInterval)
        {
            // Daily data is three words: DAILY_INTERVAL, hour and minutes. For example, 8:30 gives
            // the 12 bytes 00000001 00000008 0000001E.
            String[] argsArray = { DAILY_INTERVAL,
                                   dailyInterval.Hour.ToString(),
                                   dailyInterval.Minutes.ToString()};
            return ConvertIntervalToBase64(argsArray);
        }

        //This method converts an array of string to base 64 string
        private String ConvertIntervalToBase64(String[] args)
        {
            // Each string is parsed as a UInt32 and written as 4 bytes; reversing BitConverter's
            // bytes gives big-endian order on a little-endian host. For example, {"0","3600"}
            // gives 00 00 00 00 00 00 0E 10, which is base64 "AAAAAAAADhA=".
            try
            {
                byte[] retVal = new byte[args.Length * sizeof(UInt32)];
                int j = 0;
                for (int i = 0; i < args.Length; i++)
                {
                    byte[] currentStringArray = BitConverter.GetBytes(UInt32.Parse(args[i]));
                    Array.Reverse(currentStringArray);
                    retVal[j++] = currentStringArray[0];
                    retVal[j++] = currentStringArray[1];
                    retVal[j++] = currentStringArray[2];
                    retVal[j++] = currentStringArray[3];
                }
                return Convert.ToBase64String(retVal, 0, j);
            }
            catch
            {
                // A parse failure on negative, fractional, too large or non-numeric text is
                // reported as GeneralError without the cause.
                throw new RemoteAccessManageabiltyException("Invalid argument. Failed to convert the time interval to Base64 string",
                    "ConvertTimeIntervalToBase64",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    String.Empty);
            }
        }

        //This method converts the periodic time span to string
        private String ConvertTimeSpanToBase64(TimeSpan timeSpan)
        {
            // Periodic data is two words: PERIODIC_INTERVAL and the total seconds. A span with a
            // fractional seconds part gives text such as "90.5", which UInt32.Parse rejects, so
            // the conversion throws.
            String[] argsArr = { PERIODIC_INTERVAL,
                                   timeSpan.TotalSeconds.ToString()};
            return ConvertIntervalToBase64(argsArr);
        }

        #region Functions for getting Triggers

        //This function get the user initiated permissions
        private static UserInitiatedPermission GetUserInitiatedPermissions(String enabledState)
        {
            // Maps the service's EnabledState text to a permission; any value not listed is read
            // as DisableAll.
            switch (enabledState)
            {
                case "32768":
                    return UserInitiatedPermission.DisableAll;
                case "32769":
                    return UserInitiatedPermission.EnableFromBiosOnly;
                case "32770":
                    return UserInitiatedPermission.EnableFromOperationSystemOnly;
                case "32771":
                    return UserInitiatedPermission.EnableAll;
                default:
                    return UserInitiatedPermission.DisableAll;
            }
        }

        //This function convert the base 64 extended data to daily interval
        private static DailyInterval ConvertFromBase64ToDailyInterval(String extendedData)
        {
            // Reads three big-endian words at byte offsets 0, 4 and 8: the first is the interval
            // kind and is ignored, the second is the hour and the third the minutes. Data shorter
            // than 12 bytes throws IndexOutOfRangeException, which GetTrigger wraps.
            byte[] convertedBitArray = Convert.FromBase64String(extendedData);
            byte[] currentArray = new byte[4];
            UInt32[] intArray = new UInt32[3];
            int bitIndex = 0;
            for (int i = 0; i < 3; i++)
            {
                int delta;
                int j;
                for (j = 0, delta = 0; delta < 4; delta++, bitIndex++, j++)
                {
                    currentArray[j] = convertedBitArray[bitIndex];
                }
                // Reversing the big-endian bytes gives the order BitConverter expects on a
                // little-endian host.
                Array.Reverse(currentArray);
                intArray[i] = BitConverter.ToUInt32(currentArray, 0);
            }
            return new DailyInterval(intArray[1], intArray[2]);
        }

        // This method attempt to remove a selected MPS
        private void RemoveMPS(IManagedReference managementPresenceRemoteSAPRef)
        {
            // Unless certificates are managed manually, the server's certificate is looked up
            // before the delete, since the lookup selects by this server reference. Lookup errors
            // are ignored and only skip the certificate removal.
            try
            {
                IManagedReference pubKeyCert = null;
                if (!amtInstanceManager.Config.CertificateManagement.ManageCertificateManually)
                {

                    try
                    {
                        pubKeyCert = GetAssociatedCertificate(managementPresenceRemoteSAPRef);
                    }
                    catch
                    {
                    }
                }
                // Deleting a server that a rule still references fails with a message containing
                // "locking problems", which the catch below maps to its own text.
                managementPresenceRemoteSAPRef.Delete();
                try
                {
                    if (pubKeyCert != null)
                    {
                        // The handle is the text starting two characters after the last colon, so
                        // an InstanceID ending in "Handle: 3" yields "3". A removal failure is
                        // only logged, and the server stays deleted.
                        string certID = pubKeyCert.Get().GetProperty("InstanceID").ToString();
                        amtInstanceManager.ConfigManager.CertificateManagementManager.RemoveCertificate(certID.Substring(certID.LastIndexOf(":") + 2));
                    }
                }
                catch (CertificateManagementManageabilityException cme)
                {
                    Console.WriteLine("Note that the certificate linked to the MPS was not deleted: " + cme.Message);
                }
            }
            catch (WsmanException e)
            {
                if (e.Message.Contains("locking problems"))
                    throw new RemoteAccessManageabiltyException("Cannot delete the requested MPS - there are triggers that use it",
                       "RemoveMPS",
                       machineAddress,
                       RemoteAccessFailures.GeneralError,
                       String.Empty);
                throw new RemoteAccessManageabiltyException("Failed to delete the requested MPS",
                    "RemoveMPS",
                    machineAddress,
                    RemoteAccessFailures.GeneralError,
                    String.Empty, e);
            }
        }

        /// <summary>
        /// Returns the first credential of type AMT_PublicKeyCertificate bound to the server, or
        /// null for password-based servers and for a swallowed unreachable error; other
        /// WS-Management errors become GeneralError.
        /// </summary>
        private IManagedReference GetAssociatedCertificate(IManagedReference managementPresenceRemoteSAPRef)
        {
            try
            {
                IManagedReference remoteAccessCredentialContext = Connection.NewReference("AMT_RemoteAccessCredentialContext");
                remoteAccessCredentialContext.AddSelector("ElementProvidingContext", managementPresenceRemoteSAPRef);
                try
                {
                    foreach (IWsmanItem obj in remoteAccessCredentialContext.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                    {
                        if (obj.Object.GetProperty("ElementInContext").IsA("AMT_PublicKeyCertificate"))
                        {
                            return obj.Object.GetProperty("ElementInContext").Ref;
                        }
                    }
                }
                catch (WsmanUnreachableException rMe)
                {
                    if (!rMe.Message.Contains(NO_ROUTE_EXCEPTION_MESSAGE))
                    {
                        if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString(), "5.0") >= 0)
                            throw new RemoteAccessManageabiltyException("Failed to get associated certificate",
                                "GetAssociatedCertificate",
                                machineAddress,
                                RemoteAccessFailures.GeneralError,
                                String.Empty, rMe);
                    }
                }
                return null;
            }
            catch (WsmanException e)
            {
                throw new RemoteAccessManageabiltyException("Failed to get associated certificate",
                    "GetAssociatedCertificate",
                    machineAddress,
                    RemoteAccessFailures.GeneralError,
                    String.Empty, e);
            }
        }

        //This function gets the references of the selected trigger
        private void GetSelectedTriggerRef(TriggerType triggerType, out IManagedReference remoteAccessPolicyRuleRef, out List<IManagedReference> managementPresenceRemoteSAPRef)
        {
            // Collects every ManagedElement of the rule with this trigger type, whatever its
            // MpsType, and stops at four.
            remoteAccessPolicyRuleRef = null;
            managementPresenceRemoteSAPRef = new List<IManagedReference>();
            IManagedReference remoteAccessPolicyRef = Connection.NewReference("AMT_RemoteAccessPolicyAppliesToMPS");

            try
            {
                foreach (IWsmanItem obj in remoteAccessPolicyRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    IManagedInstance remoteAccessPolicyRuleInstance = obj.Object.GetProperty("PolicySet").Ref.Get();
                    // Trigger values are compared as decimal text against the enum's numeric
                    // value.
                    if (remoteAccessPolicyRuleInstance.GetProperty("Trigger").ToString().CompareTo(((uint)triggerType).ToString()) == 0)
                    {
                        remoteAccessPolicyRuleRef = remoteAccessPolicyRuleInstance.ToReference("PolicyRuleName CreationClassName SystemName SystemCreationClassName");
                        managementPresenceRemoteSAPRef.Add(obj.Object.GetProperty("ManagedElement").Ref);
                        //we need to get up to 4 addresses to return with the trigger
                        if (managementPresenceRemoteSAPRef.Count == 4)
                        {
                            break;
                        }
                    }
                }
            }
            catch (WsmanUnreachableException e)
            {
                if (!e.Message.Contains(NO_ROUTE_EXCEPTION_MESSAGE))
                {
                    if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString(), "5.0") >= 0)
                        throw new RemoteAccessManageabiltyException("Failed to get the selected trigger reference",
                                               "GetSelectedTriggerRef",
                                               machineAddress,
                                               RemoteAccessFailures.GeneralError,
                                               "Check the connection with the Intel AMT machine", e);
                }
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to get the selected trigger reference",
                        "GetSelectedTriggerRef",
                        machineAddress,
                        RemoteAccessFailures.GeneralError,
                        "Check the connection with the Intel AMT machine", e);
            }
        }

        //This function gets the references of the selected trigger
        private void GetSelectedTriggerRef(TriggerType triggerType, out IManagedReference remoteAccessPolicyRuleRef, out List<IManagedReference> externalMpsSAPRef, out List<IManagedReference> internalMpsSAPRef)
        {
            // Splits the servers of the matching rule by MpsType into external and internal lists,
            // and Both adds the same reference to each. The scan stops early only when both lists
            // hold two; otherwise every association is read, and one list can grow past two.
            remoteAccessPolicyRuleRef = null;
            externalMpsSAPRef = new List<IManagedReference>();
            internalMpsSAPRef = new List<IManagedReference>();
            IManagedReference remoteAccessPolicyRef = Connection.NewReference("AMT_RemoteAccessPolicyAppliesToMPS");

            try
            {
                foreach (IWsmanItem obj in remoteAccessPolicyRef.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null))
                {
                    IManagedInstance objInstance = obj.Object;
                    IManagedInstance remoteAccessPolicyRuleInstance = objInstance.GetProperty("PolicySet").Ref.Get();
                    MpsType MpsType = (MpsType)(Int32.Parse(objInstance.GetProperty("MpsType").ToString()));
                    if (remoteAccessPolicyRuleInstance.GetProperty("Trigger").ToString().CompareTo(((uint)triggerType).ToString()) == 0)
                    {
                        // Every matching row names the same rule, so reassigning the reference
                        // keeps one value; it stays null when no row matches.
                        remoteAccessPolicyRuleRef = remoteAccessPolicyRuleInstance.ToReference("PolicyRuleName CreationClassName SystemName SystemCreationClassName");

                        if (MpsType == MpsType.External || MpsType.Both == MpsType)
                        {
                            externalMpsSAPRef.Add(obj.Object.GetProperty("ManagedElement").Ref);
                        }
                        if (MpsType.Internal == MpsType || MpsType.Both == MpsType)
                        {
                            internalMpsSAPRef.Add(obj.Object.GetProperty("ManagedElement").Ref);
                        }

                        //we need to get up to 2 external addresses and up to 2 internal addresses to return with the trigger
                        if (externalMpsSAPRef.Count == 2 && internalMpsSAPRef.Count == 2)
                        {
                            break;
                        }
                    }
                }
            }
            catch (WsmanUnreachableException e)
            {
                if (!e.Message.Contains(NO_ROUTE_EXCEPTION_MESSAGE))
                {
                    if (Utils.Utils.CompareVersions(amtInstanceManager.MajorVersion.ToString() + "." + amtInstanceManager.MinorVersion.ToString(), "5.0") >= 0)
                        throw new RemoteAccessManageabiltyException("Failed to get the selected trigger reference",
                                               "GetSelectedTriggerRef",
                                               machineAddress,
                                               RemoteAccessFailures.GeneralError,
                                               "Check the connection with the Intel AMT machine", e);
                }
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to get the selected trigger reference",
                        "GetSelectedTriggerRef",
                        machineAddress,
                        RemoteAccessFailures.GeneralError,
                        "Check the connection with the Intel AMT machine", e);
            }
        }

        /// <summary>
        ///This function get the Trigger instance from a remote access policy rule instance,
        ///and returns a generic Trigger object
        /// </summary>
        /// <param name="remoteAccessPolicyRuleInstance">
        /// +-------------+--------------------------------------------+
        /// |Type         |IManagedInstance                            |
        /// +-------------+--------------------------------------------+
        /// |Range        |NA                                          |
        /// +-------------+--------------------------------------------+
        /// |Description  |The "PolicySet" instance                    |
        /// +-------------+--------------------------------------------+
        /// </param>
        /// <param name="MPSsAddress">
        /// +-------------+----------------------------------------+
        /// |Type         |List<string>                            |
        /// +-------------+----------------------------------------+
        /// |Range        |NA                                      |
        /// +-------------+----------------------------------------+
        /// |Description  |The addresses of the MPSs              |
        /// +-------------+----------------------------------------+
        /// </param>
        /// <param name="internalMPSsAddress">
        /// +-------------+----------------------------------------+
        /// |Type         |List<string>                            |
        /// +-------------+----------------------------------------+
        /// |Range        |NA                                      |
        /// +-------------+----------------------------------------+
        /// |Description  |The addresses of the internal MPSs     |
        /// +-------------+----------------------------------------+
        /// </param>
        /// <returns>
        /// +-------------+--------------------------------------------+
        /// |Type         |Trigger                                     |
        /// +-------------+--------------------------------------------+
        /// |Range        |NA                                          |
        /// +-------------+--------------------------------------------+
        /// |Description  |The Trigger instance with input addresses   |
        /// +-------------+--------------------------------------------+
        /// </returns>
        private Trigger GetTrigger(IManagedInstance remoteAccessPolicyRuleInstance, List<String> MPSsAddress, List<String> internalMPSsAddress)
        {
            // The user-initiated service is only fetched for user-initiated rules, to read their
            // permission state.
            IManagedReference userInitiatedConnectionServiceRef = Connection.NewReference("SELECT * FROM AMT_UserInitiatedConnectionService WHERE Name='Intel(r) AMT User Initiated Connection Service'");
            Trigger trigger = null;
            try
            {
                // The rule kind is chosen by its PolicyRuleName text; an unrecognized name leaves
                // trigger null, and null is returned without addresses.
                switch (remoteAccessPolicyRuleInstance.GetProperty("PolicyRuleName").ToString())
                {
                    case "User Initiated":
                        IManagedInstance userInitiatedConnectionServiceInstance = userInitiatedConnectionServiceRef.Get();
                        trigger = new UserInitiatedTrigger(Convert.ToUInt32(remoteAccessPolicyRuleInstance.GetProperty("TunnelLifeTime").ToString()) / 60,
                        GetUserInitiatedPermissions(userInitiatedConnectionServiceInstance.GetProperty("EnabledState").ToString()));
                        break;
                    case "Alert":
                        trigger = new AlertTrigger(Convert.ToUInt32(remoteAccessPolicyRuleInstance.GetProperty("TunnelLifeTime").ToString()) / 60);
                        break;
                    case "Periodic":
                        String extendedData = remoteAccessPolicyRuleInstance.GetProperty("ExtendedData").ToString();
                        // The ExtendedData length selects the decoder: exactly 8 bytes (two words)
                        // is a time span, and anything else is decoded as a 12-byte daily
                        // interval.
                        if (Convert.FromBase64String(extendedData).Length == 8)
                        {
                            trigger = new PeriodicTrigger(Convert.ToUInt32(remoteAccessPolicyRuleInstance.GetProperty("TunnelLifeTime").ToString()) / 60,
                                    ConvertFromBase64ToTimeSpan(extendedData));
                        }
                        else
                        {
                            trigger = new PeriodicTrigger(Convert.ToUInt32(remoteAccessPolicyRuleInstance.GetProperty("TunnelLifeTime").ToString()) / 60,
                                    ConvertFromBase64ToDailyInterval(extendedData));
                        }
                        break;
                }
                if (trigger != null)
                {
                    // Missing addresses become null, so for a one-server rule slot 1 is null.
                    trigger.MPServersAddress[0] = (MPSsAddress.Count > 0) ? MPSsAddress[0] : null;
                    trigger.MPServersAddress[1] = (MPSsAddress.Count > 1) ? MPSsAddress[1] : null;
                    trigger.InternalMPServersAddress[0] = (internalMPSsAddress.Count > 0) ? internalMPSsAddress[0] : null;
                    trigger.InternalMPServersAddress[1] = (internalMPSsAddress.Count > 1) ? internalMPSsAddress[1] : null;
                }
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to get the trigger",
                    "GetTrigger",
                    machineAddress, RemoteAccessFailures.GeneralError,
                    "Check the connection with the Intel AMT machine", e);
            }
            return trigger;
        }

        //This function convert the base 64 extended data to Timespan
        private static TimeSpan ConvertFromBase64ToTimeSpan(String extendedData)
        {
            // Reads two big-endian words. The first, the interval kind, is ignored, and the second
            // is used as seconds, so the bytes ending 0E 10 give 3600 seconds, one hour. The
            // unchecked cast to int turns values above Int32.MaxValue negative.
            byte[] convertedBitArray = Convert.FromBase64String(extendedData);
            byte[] currentArray = new byte[4];
            uint[] intArray = new uint[2];
            int bitIndex = 0;
            for (int i = 0; i < 2; i++)
            {
                int delta;
                int j;
                for (j = 0, delta = 0; delta < 4; delta++, bitIndex++, j++)
                {
                    currentArray[j] = convertedBitArray[bitIndex];
                }
                Array.Reverse(currentArray);
                intArray[i] = BitConverter.ToUInt32(currentArray, 0);
            }
            return new TimeSpan(0, 0, (int)intArray[1]);
        }
        #endregion

        #region - RemoveTrigger implamantation -

        // This method attempt to remove a trigger
        private void RemoveTrigger(TriggerType triggerType, out IManagedReference remoteAccessPolicyRuleRef, out List<IManagedReference> managementPresenceRemoteSAPRef, out List<IManagedReference> inManagementPresenceRemoteSAPRef)
        {
            // Looks the rule up and deletes it, returning its server references so callers can
            // remove or reattach them. If no rule matches, DoesNotExist is thrown and rewrapped
            // below with itself as inner exception.
            try
            {
                GetSelectedTriggerRef(triggerType, out remoteAccessPolicyRuleRef, out managementPresenceRemoteSAPRef, out inManagementPresenceRemoteSAPRef);
                if (remoteAccessPolicyRuleRef != null)
                {
                    remoteAccessPolicyRuleRef.Delete();
                }
                else
                {
                    throw new RemoteAccessManageabiltyException("The type of trigger doesn't exist",
                    "RemoveTrigger",
                    machineAddress,
                    RemoteAccessFailures.DoesNotExist,
                    "");
                }
            }
            catch (RemoteAccessManageabiltyException rAMe)
            {
                throw new RemoteAccessManageabiltyException(rAMe.Message,
                    "RemoveTrigger",
                    machineAddress,
                    rAMe.Failure,
                    rAMe.Tip, rAMe);
            }
            catch (Exception e)
            {
                throw new RemoteAccessManageabiltyException("Failed to remove the requested trigger",
                    "RemoveTrigger",
                    machineAddress,
                    RemoteAccessFailures.GeneralError,
                    "Check the connection with the AMT machine", e);
            }
        }
        #endregion

        #region Internal Structs

        /// <summary>
        /// Accumulates one trigger type's rows in GetAllTriggersDetails; a null rule instance marks
        /// an unused slot.
        /// </summary>
        internal struct PrimaryTriggerDetails
        {
            internal IManagedInstance remoteAccessPolicyRuleInstance;
            internal List<String> MPSsAddress;
            internal List<String> internalMPSsAddress;

        }

        /// <summary>
        /// Holds one trigger with its four server references. Each flag marks a reference created
        /// by the current operation, so RemoveNewMps deletes it on failure; UpdateMPSWithMaxLimit
        /// reuses the flags to mark which roles to re-point.
        /// </summary>
        internal struct TriggerData
        {
            public Trigger _trigger;
            public IManagedReference _externalPrimaryReference;
            public IManagedReference _externalSecondaryReference;
            public Boolean _newExternalPrimaryMps;
            public Boolean _newExternalSecondaryMps;
            public IManagedReference _internalPrimaryReference;
            public IManagedReference _internalSecondaryReference;
            public Boolean _newInternalPrimaryMps;
            public Boolean _newInternalSecondaryMps;
        }

        #endregion

        #endregion



    }
}
