namespace Intel.Manageability.RemotePlatformErase
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using Intel.Manageability.Events;
    using Intel.Manageability.Exceptions;
    using Intel.Manageability.AccessMonitor;
    using Intel.Management.Wsman;
    using Intel.Manageability.BootControl;
    using Intel.Manageability.Impl;
    using Intel.Manageability.RemoteAccess;
    using Intel.Manageability.CimFrameworkSPIImpl;

    /// <summary>
    /// This class implements the Remote Platform Erase WSMAN functionality.
    /// </summary>   
    internal class RemotePlatformEraseWSMAN : CimFrameworkBase, IRemotePlatformEraseInternal
    {
        /// <summary>
        /// AMT version string.
        /// </summary>
        private string _version;
        /// <summary>
        /// HLAPI Manager in charge of AMT.
        /// </summary>
        private AMTInstanceManager _amt;
        /// <summary>
        /// Intel Manageability Boot control manager.
        /// </summary>
        private BootControlManager _bootCtrlMgr;
        /// <summary>
        /// Used for WSMAN calls.
        /// </summary>
        private IWsmanConnection _iwsmanClient = null;
        /// <summary>
        /// should be a unique, persistent string for the machine.
        /// </summary>
        private string _machineAdress;

        /// <summary>
        /// Vendor Id for VPRO platform.
        /// </summary>
        public const ushort VENDOR_ID = 0x8086;
        /// <summary>
        /// Parameters list Type = 0x0001.
        /// </summary>
        public const ushort PARAMETER_TYPE_BIT_MASK = 0x0001;
        /// <summary>
        /// Parameters list Type = 0xA.
        /// </summary>
        public const ushort PARAMETER_TYPE_PSID = 0xA;
        /// <summary>
        /// Parameters list Type = 0x14.
        /// </summary>
        public const ushort PARAMETER_TYPE_SSD_PASS = 0x14;

        /// <summary>
        /// Constructor for RemotePlatformEraseWSMAN class.
        /// </summary>
        /// /// <param name="amtInstance">HLAPI Manager.</param>
        public RemotePlatformEraseWSMAN(AMTInstanceManager amtInstance)
        {
            // The WS-Management client is handed to the base class first, so the CIM framework
            // calls it makes go over the same connection that this class uses directly.
            base.Client = amtInstance.WsManClient;
            _amt = amtInstance;
            _bootCtrlMgr = new BootControlManager(amtInstance);
            _iwsmanClient = _amt.WsManConnection;
            // The connection address is kept only to tag every RPEmanageabilityException with the
            // machine that failed.
            _machineAdress = amtInstance.WsManConnection.Address;
            // The version is stored as "major.minor", for example "16.1" for major 16 and minor 1.
            _version = _amt.MajorVersion.ToString() + "." + _amt.MinorVersion.ToString();
        }

        /// <summary>
        /// Call GetBiosElement for AMT_BootSettingData.
        /// Checks if the “RPEEnabled” property is false.
        /// </summary>
        public bool IsRPEEnabledInBIOS()
        {
            try
            {
                var refBootSetting = _iwsmanClient.NewReference("AMT_BootSettingData");
                // Get AMT_BootSettingData instance
                var bootSetting = refBootSetting.Get();
                // The property is compared as text, so the BIOS counts as disabled only when the
                // value is exactly "false". Any other text, including a different casing, is
                // reported as enabled.
                if (bootSetting.GetProperty("RPEEnabled").ToString() == "false")
                {
                    return false;
                }
                else
                    return true;
            }
            catch (Exception e)
            {
                // Every failure, including a missing property, reaches the caller as a
                // GeneralError whose inner exception is the original cause.
                throw new RPEmanageabilityException("Failed checking if RPE is enabled in BIOS", "IsRPEEnabledInBIOS", _machineAdress, RPEFailure.GeneralError, string.Empty, e); 
            }
        }

        /// <summary>
        /// Call GetBiosElement for CIM_BootService.
        /// Checks if the “EnabledState” property is (32770 - “enabled for one request” or 32771 - “enabled.”).
        /// </summary>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to check if RPE is enabled in AMT.</exception>
        public bool IsRPEEnabledInAMT()
        {
            try
            {
                var refBootService = _iwsmanClient.NewReference("CIM_BootService");
                // Get CIM_BootService instance
                var bootService = refBootService.Get();
                // EnabledState is compared as a decimal string. 32770 means enabled for one
                // request and 32771 means enabled. Every other value counts as not enabled.
                var enableState = bootService.GetProperty("EnabledState").ToString();
                if (enableState != "32771" && enableState != "32770")
                    return false;
                else
                    return true;
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException("Failed checking if RPE is enabled in AMT", "IsRPEEnabledInAMT", _machineAdress, RPEFailure.GeneralError, string.Empty, e); 
            }
        }

        /// <summary>
        /// Call GetBiosElement for CIM_BootService.
        /// Call invoke method using the method ternary with 32770 as parameter.
        /// </summary>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to enable RPE in AMT.</exception>
        public void EnableRPEInAMT()
        {
            try
            {
                var refBootService = _iwsmanClient.NewReference("CIM_BootService");

                //Request Boot service change
                var inParams = refBootService.CreateMethodInput("RequestStateChange");
                // 32770 enables the boot service for a single request only, so it falls back to
                // disabled after a power cycle and has to be enabled again before the next erase.
                inParams.SetProperty("RequestedState", "32770"); //resets to disable after power cycle
                var outParams = refBootService.InvokeMethod(inParams);
                string result = outParams.GetProperty("ReturnValue").ToString();
                // Zero is the only success code. Any other ReturnValue is put into the message so
                // the firmware's reason is kept.
                if (result.CompareTo("0") != 0)
                {
                    // This exception is thrown inside the try block, so the catch below wraps it
                    // again. Callers see the return-value message as the inner exception.
                    throw new RPEmanageabilityException("Failed to enable RPE in AMT - return value: " + result, "EnableRPEInAMT", _machineAdress, RPEFailure.GeneralError, string.Empty);
                }
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException("Failed to enable RPE in AMT", "EnableRPEInAMT", _machineAdress, RPEFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Call GetBiosElement for CIM_BootService.
        /// Call invoke method using the method ternary with the requested state as parameter. 
        /// Call GetBiosElement for AMT_BootSettingData.
        /// Set the PlatformErase field to ‘false’.
        /// Call ModifyBiosElement with the updated instance.
        /// </summary>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to disable RPE in AMT.</exception>
        public void DisableRPEInAMT(BootEnabledState bootServiceState)
        {
            try
            {
                var refBootService = _iwsmanClient.NewReference("CIM_BootService");

                //Request Boot service change
                var inParams = refBootService.CreateMethodInput("RequestStateChange");
                // The enum value is sent as its integer in decimal text, so the BootEnabledState
                // members must hold the CIM state numbers.
                inParams.SetProperty("RequestedState", ((int)bootServiceState).ToString());
                var outParams = refBootService.InvokeMethod(inParams);
                string result = outParams.GetProperty("ReturnValue").ToString();
                if (result.CompareTo("0") != 0)
                {
                    throw new RPEmanageabilityException("Failed to disable RPE in AMT - return value: " + result, "DisableRPEInAMT", _machineAdress, RPEFailure.GeneralError, string.Empty);
                }

                // PlatformErase is cleared only after the state change succeeds. If
                // RequestStateChange fails, the boot setting is left as it was.
                var refBootSetting = _iwsmanClient.NewReference("AMT_BootSettingData");
                // Get AMT_BootSettingData instance
                var bootSetting = refBootSetting.Get();
                bootSetting.SetProperty("PlatformErase", "false");
                refBootSetting.Put(bootSetting);
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException("Failed to disable RPE in AMT", "DisableRPEInAMT", _machineAdress, RPEFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Call this function to get supported erase options from AMT.
        /// Reads AMT_BootCapabilities(), returns erase options AMT supports.
        /// </summary>
        /// <returns>RPEEraseOptions struct with TRUE for supported erase options, FALSE otherwise.</returns>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to get erase options from AMT.</exception>
        public RPEEraseOptions GetRPEEraseOptions()
        {
            try
            {
                // The query selects the single capabilities instance by its fixed InstanceID. If
                // no such instance exists, the Get call fails and the failure surfaces as a
                // GeneralError.
                var refBootCap = _iwsmanClient.NewReference("SELECT * FROM AMT_BootCapabilities WHERE InstanceID='Intel(r) AMT:BootCapabilities 0'");
                var bootCapInstance = refBootCap.Get();

                // check if capabilities platform erase is supported (value!=0)
                uint platformEraseCap = Convert.ToUInt32(bootCapInstance.GetProperty("PlatformErase").ToString());

                // Every option starts as false and is set to true only when its bit is present, so
                // bits this code does not read are ignored.
                RPEEraseOptions eraseOptions = new RPEEraseOptions();

                //  bit 2 - “Overwrite '0's' on Sanitize”- represents SecureErase of all SSDs attached.
                if (((platformEraseCap >> 2) & 1) == 1)
                {
                    eraseOptions.SecureEraseAllSSDs = true;
                }

                //  bit 6 - “TPM Clear for all connected TPMs”- represents TPM Clear.
                if (((platformEraseCap >> 6) & 1) == 1)
                {
                    eraseOptions.TPMClear = true;
                }

                //  bit 16 - “If bit set, then OemCustom will be done”- represents OEM Custom Actions.
                if (((platformEraseCap >> 16) & 1) == 1)
                {
                    eraseOptions.OEMCustomAction = true;
                }

                //  bit 25 - "BIOS NVM Variables will be Cleared to manufacturing defaults"- represents removing BIOS NVM variables
                if (((platformEraseCap >> 25) & 1) == 1)
                {
                    eraseOptions.ClearBiosNVMVariables = true;
                }

                //  bit 26 - "Reload DEfault Profile Golden Configuration file“
                if (((platformEraseCap >> 26) & 1) == 1)
                {
                    eraseOptions.BiosReloadOfGoldenConfig = true;
                }

                // only for supporting v8 applications
                if (((platformEraseCap >> 3) & 1) == 1)
                {
                    eraseOptions.VerifyStorageErase = true;
                }

                if (((platformEraseCap >> 4) & 1) == 1)
                {
                    eraseOptions.GenerateSanitizationReport = true;
                }

                return eraseOptions;
            }

            catch (ManageabilityException e)
            {
                throw new RPEmanageabilityException(e.Message, "GetRPEEraseOptions", _machineAdress, RPEFailure.GeneralError, "", e);
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException(e.Message, "GetRPEEraseOptions", _machineAdress, RPEFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// Call this function to mark next boot to be Remote Platform Erase.
        /// (Called before ME Unconfigure is requested).
        /// </summary>
        /// <param name="eraseOptions">RPEEraseOptions struct with options that need to be executed in boot, default none.</param>
        /// <param name="ssdPass">SSD password, default string empty (which is invalid!)</param>
        /// <param name="psid">PSID, default string empty.</param>
        /// <param name="oemVendorId">OEM custom VendorID parameter to be recived from the OEM, default 0xFFFF.</param>
        /// <param name="oemParameterType">OEM custom ParameterType parameter, default 0xFFFF.</param>
        /// <param name="oemData">OEM custom Data parameter, default null.</param>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to set next boot to RPE.</exception>
        public void SetNextBootToRPE(RPEEraseOptions eraseOptions, string ssdPass, string psid, ushort OemVendorId = 0xFFFF, ushort OemParameterType = 0xFFFF, byte[] OemData = null)
        {
            try
            {
                // The parameters are written before the boot role is set, so that the one-time
                // boot configuration picks up the erase settings just stored.
                SetRPEParameters(eraseOptions, ssdPass, psid, OemVendorId, OemParameterType, OemData);
                // If this step fails, the PlatformErase setting from the previous step stays in
                // place, because nothing rolls it back.
                SetBootConfigRole();
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException("Failed to set next boot to Remote Platform Erase", "SetNextBootToRPE", _machineAdress, RPEFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Call this function to complete the ME Unconfigure process by setting Next boot to ME Unconfigure,
        /// usually used on FW with client control ME Unconfigure on reset and no RPE support.
        /// 1.	Call boot control SetNextBoot() with ConfigurationDataReset as parameter.
        /// </summary>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to Set Next Boot to ME Unconfigure.</exception>
        public void SetNextBootToMEUnconfigure()
        {
            try
            {
                // This uses the boot control manager rather than the RPE parameter array, so no
                // erase options are sent.
                _bootCtrlMgr.SetNextBoot(BootOptionsFlags.ConfigurationDataReset);
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException("Failed to set next boot to ME unconfigure", "SetNextBootToMEUnconfigure", _machineAdress, RPEFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Call this function to subscribe to RPE events.
        /// Registers Event log for boot events (sensor type 15, event type 111, any offset), the ones GetRPEEventsFromEventLog reads.
        /// </summary>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to register to events log.</exception>
        public void SubscribeToRPEEvents()
        {
            try
            {
                using (var manager = new EventLogManager(_amt))
                {
                    // Sensor type 15, event type 111 and any offset (255), since the reader keeps
                    // offsets 3 and 5; policy ID 9.
                    manager.RegisterToLog(new Filter(255, 15, 255, 255, 0, 255, 0, 0, 9, 111, true, true, true));
                }
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException("Failed to subscribe to RPE events", "SubscribeToRPEEvents", _machineAdress, RPEFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Call this function to get RPE events from Event log.
        /// Returns events from Event log registered according to the rules in SubscribeToRPEEvents()
        /// </summary>
        /// <param name="startIndex">Index of first event to request.</param>
        /// <param name="numOfRecords">Number of events to request.</param>
        /// <returns>List of events</returns>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to get RPE event.</exception>
        public IEnumerable<Record> GetRPEEventsFromEventLog(uint startIndex, uint numOfRecords)
        {
            try
            {
                IEnumerable<Record> eventRecords;
                using (var manager = new EventLogManager(_amt))
                {
                    // The records are taken inside the using block, while the event log manager is
                    // still open.
                    eventRecords = manager.GetRecords(startIndex, numOfRecords);
                }
                // filter RPE events
                return eventRecords.Where(r => r.SensorType.Id == 15 && r.EventType.Id == 111 && (r.EventOffset.Id == 5 || r.EventOffset.Id == 3)).ToList();
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException(e.Message, "GetRPEEventsFromEventLog", _machineAdress, RPEFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Call this function to get the Remote Platform Erase Audit log records for "ME Unconfigure option set",
        /// which are set on boot from RPE.
        /// </summary>
        /// <returns>List of audit records of type ME Unconfigure option set </returns>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to get records from audit log.</exception>
        public List<AuditRecord> GetMEUnconfigureRecordFromAuditLog()
        {
            List<AuditRecord> MEUnconfigureRecords = new List<AuditRecord>();
            // Unlike the other methods, this one has no try block, so audit log failures reach the
            // caller without being wrapped in RPEmanageabilityException.
            AccessMonitorManager amMgr = new AccessMonitorManager(_amt);
            string amRecordReference;
            Guid amRecordIterator;
            // The iterator and reference outputs are discarded, so only what this single ReadLog
            // call returns is searched.
            amMgr.ReadLog(out amRecordIterator, out amRecordReference)
                .ForEach(e =>
                {
                    if (e.EventName == "SetBootOptions" && e.ExtendedData != null)
                    {
                        // A record is added once for each matching extended data entry, so a
                        // record with two matching entries appears twice in the list.
                        for (int i = 0; i < e.ExtendedData.Count; i++)
                        {
                            // Both the key and the value name must match exactly, including case.
                            if (e.ExtendedData.ElementAt(i).Key == "BootOptionsDescription" && e.ExtendedData.ElementAt(i).Value.ValueName == "ME Unconfigure option set")
                            {
                                MEUnconfigureRecords.Add(e);
                            }
                        }
                    }
                });
            return MEUnconfigureRecords;
        }

        /// <summary>
        /// Call this function to get OEM Vendor ID for OEM Custom Action.
        /// </summary>
        /// <returns>OEM Vendor ID</returns>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to get OEM Vendor ID.</exception>
        public ushort GetOemVendorID()
        {
            try
            {
                // Get AMT_GeneralSettings instance
                var refGeneralSettings = _iwsmanClient.NewReference("AMT_GeneralSettings");
                var generalSettings = refGeneralSettings.Get();

                // Get VendorID
                IWsmanItem wsmanItem = generalSettings.GetProperty("OemID");
                // A null OemID means the platform does not support OEM custom actions.
                if (!wsmanItem.IsNull)
                {
                    // ushort.Parse throws if the reported value is above 65535 or is not numeric,
                    // and that also becomes a GeneralError.
                    return ushort.Parse(wsmanItem.ToString());
                }
                // This NotSupported exception is caught below and wrapped as a GeneralError, so
                // callers find NotSupported only on the inner exception.
                throw new RPEmanageabilityException("OemID not supported on this platform", "GetOemVendorID", _machineAdress, RPEFailure.NotSupported, "Do not use OemID on Platform older than ADL");
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException("Failed to retrieve OEM Vendor ID", "GetOEMvendorID", _machineAdress, RPEFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Call GetInstance for AMT_BootSettingData.
        /// Set the PlatformErase field to “true”.
        /// Create the UefiBootParametersArray with the values received and the required parameters for ME unconfigure; 
        /// This list includes the VendorID (8086)+ 0x0001 + 4 + mask of erase options + VendorID (8086) + 0x000A  + The PSID the user sets.
        /// Call Put for CIM_AMT_BootSettingData.
        /// </summary>
        /// <param name="eraseOptions">RPEEraseOptions struct with options that need to be executed in boot, default none</param>
        /// <param name="ssdPass">SSD password, default string empty (which is invalid!).</param>
        /// <param name="psid">PSID, default string empty.</param>
        /// <param name="oemVendorId">OEM customer VendorID parameter to be received from the OEM, default 0xFFFF.</param>
        /// <param name="oemParameterType">OEM customer ParameterType parameter, default 0xFFFF.</param>
        /// <param name="oemData">OEM custom Data parameter.</param>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to set RPE parameters.</exception>
        private void SetRPEParameters(RPEEraseOptions eraseOptions, string ssdPass = "", string psid = "", ushort OemVendorId = 0xFFFF, ushort OemParameterType = 0xFFFF, byte[] OemData = null)
        {
            try
            {
                // Get AMT_BootSettingData instance
                var refBootSetting = _iwsmanClient.NewReference("AMT_BootSettingData");
                var bootSetting = refBootSetting.Get();
                // PlatformErase is set on the instance just read, and the whole instance is
                // written back by Put at the end.
                bootSetting.SetProperty("PlatformErase", "true");

                List<PARAMETER_TLV> parametersList = CreateRPEParametersArray(eraseOptions, ssdPass, psid, OemVendorId, OemParameterType, OemData);
                var base64ParametersList = ConvertListToBase64(parametersList);

                bootSetting.SetProperty("UefiBootParametersArray", base64ParametersList);
                // The count is the number of TLV entries, not the number of bytes. The minimum is
                // 1 (the bit mask) and the maximum is 4.
                bootSetting.SetProperty("UefiBootNumberOfParams", parametersList.Count.ToString());
                // Every other boot option is forced off so that no boot action left over from
                // earlier runs together with the erase.
                bootSetting.SetProperty("UseIDER", "false");
                bootSetting.SetProperty("BIOSSetup", "false");
                bootSetting.SetProperty("BIOSPause", "false");
                bootSetting.SetProperty("UseSOL", "false");
                bootSetting.SetProperty("EnforceSecureBoot", "false");
                bootSetting.SetProperty("BootMediaIndex", "0");
                bootSetting.SetProperty("UserPasswordBypass", "false");
                bootSetting.SetProperty("ConfigurationDataReset", "false");
                bootSetting.SetProperty("ReflashBIOS", "false");
                bootSetting.SetProperty("SecureErase", "false");
                bootSetting.SetProperty("UseSafeMode", "false");
                bootSetting.SetProperty("LockSleepButton", "false");
                // A single Put writes all the changes together. If any earlier step throws,
                // nothing is stored.
                refBootSetting.Put(bootSetting);
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException("Failed to set RPE parameters", "SetRPEParameters", _machineAdress, RPEFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Call GetInstance for CIM_BootConfigSetting with instanceid= Intel(r) AMT: Boot Configuration 0.
        /// Call InvokeMethod SetBootConfigRole with the BootConfigSetting from the previous step and role=1.
        /// </summary>
        /// <exception cref="RPEmanageabilityException">Thrown if failed to set boot config role.</exception>
        private void SetBootConfigRole()
        {
            try
            {
                IManagedReference refBootSetting = null;

                // Get CIM_BootConfigSetting
                refBootSetting = _iwsmanClient.NewReference("CIM_BootConfigSetting");
                // The selector fixes the one boot configuration instance that the firmware's next
                // boot will use.
                refBootSetting.AddSelector("InstanceID", "Intel(r) AMT: Boot Configuration 0");

                // Call SetBootConfigRole
                var refBootService = _iwsmanClient.NewReference("CIM_BootService");
                var inParams = refBootService.CreateMethodInput("SetBootConfigRole");
                inParams.SetProperty("BootConfigSetting", refBootSetting);
                // Role 1 makes the referenced configuration the one applied on the next boot only.
                inParams.SetProperty("Role", "1");
                var outParams = refBootService.InvokeMethod(inParams);
                string result = outParams.GetProperty("ReturnValue").ToString();
                // A non-zero ReturnValue is thrown here and then wrapped again by the catch below.
                if (result.CompareTo("0") != 0)
                {
                    throw new RPEmanageabilityException("Failed to set boot config role - return value: " + result, "SetBootConfigRole", _machineAdress, RPEFailure.GeneralError, string.Empty);
                }
            }
            catch (Exception e)
            {
                throw new RPEmanageabilityException("Failed to set boot config role", "SetBootConfigRole", _machineAdress, RPEFailure.GeneralError, string.Empty, e);
            }
        }

        /// <summary>
        /// Create the UefiBootParametersArray with the erase options received and the required parameters for ME unconfigure; 
        /// This list includes the VendorID (8086)+0x0001 + 4 + mask of erase options + VendorID (8086) + 0x000A + The PSID the user sets.
        /// This list incldudes the VendorID (8086)+ 0x0014 + 4 + SSD password user sets.
        /// </summary>
        /// <param name="eraseOptions">RPEEraseOptions struct with options that need to be executed in boot.</param>
        /// <param name="ssdPass">SSD password.</param>
        /// <param name="psid">PSID.</param>
        /// <param name="OemVendorId">OEM customer VendorID parameter to be receivedfrom the OEM.</param>
        /// <param name="OemParameterType">OEM customer ParameterType parameter.</param>
        /// <param name="OemData">OEM custom Data parameter.</param>
        private List<PARAMETER_TLV> CreateRPEParametersArray(RPEEraseOptions eraseOptions, string ssdPass, string psid, ushort OemVendorId, ushort OemParameterType, byte[] OemData)
        {
            // Entry order is bit mask, SSD password, PSID, then OEM data. The first entry is
            // always present.
            List<PARAMETER_TLV> paramaterList = new List<PARAMETER_TLV>();

            PARAMETER_TLV parameter = new PARAMETER_TLV();

            // convert erase options struct to uint
            int biosParameters = 0;

            if (eraseOptions.SecureEraseAllSSDs)
            {
                // Each option adds its bit value. For SSD erase plus TPM clear, 4 + 64 = 68.
                biosParameters += (int)Math.Pow(2, 2);
            }

            if (eraseOptions.TPMClear)
            {
                biosParameters += (int)Math.Pow(2, 6);
            }

            if (eraseOptions.OEMCustomAction)
            {
                // Bit 16 adds 65536, and bits 25 and 26 add 33554432 and 67108864. The sum of all
                // bits set here still fits in an int.
                biosParameters += (int)Math.Pow(2, 16);
            }

            if (eraseOptions.ClearBiosNVMVariables)
            {
                biosParameters += (int)Math.Pow(2, 25);
            }

            if (eraseOptions.BiosReloadOfGoldenConfig)
            {
                biosParameters += (int)Math.Pow(2, 26);
            }

            // only for supporting v8 applications
            if (eraseOptions.VerifyStorageErase)
            {
                biosParameters += (int)Math.Pow(2, 3);
            }

            if (eraseOptions.GenerateSanitizationReport)
            {
                biosParameters += (int)Math.Pow(2, 4);
            }

            // add BIOS parameters to paramaterList
            byte[] bitMaskBytes = BitConverter.GetBytes(biosParameters);
            // The length field is always 4, because the mask is an int.
            parameter = new PARAMETER_TLV(new PARAMETER_TYPE(VENDOR_ID, PARAMETER_TYPE_BIT_MASK), Convert.ToUInt32(bitMaskBytes.Length), bitMaskBytes);
            paramaterList.Add(parameter);

            // add SSD password to paramaterList
            if (ssdPass != string.Empty)
            {
                // The text is encoded as ASCII, so any non-ASCII character is sent as '?'.
                parameter = new PARAMETER_TLV(new PARAMETER_TYPE(VENDOR_ID, PARAMETER_TYPE_SSD_PASS), Convert.ToUInt32(System.Text.Encoding.ASCII.GetBytes(ssdPass).Length), System.Text.Encoding.ASCII.GetBytes(ssdPass));
                paramaterList.Add(parameter);
            }

            // add PSID to paramaterList
            if (psid != string.Empty)
            {
                // The PSID entry uses type 0xA and is added only when the PSID is not empty.
                parameter = new PARAMETER_TLV(new PARAMETER_TYPE(VENDOR_ID, PARAMETER_TYPE_PSID), Convert.ToUInt32(System.Text.Encoding.ASCII.GetBytes(psid).Length), System.Text.Encoding.ASCII.GetBytes(psid));
                paramaterList.Add(parameter);
            }

            // add OEM customer parameter to paramaterList
            if (eraseOptions.OEMCustomAction)
            {
                parameter = new PARAMETER_TLV(new PARAMETER_TYPE(OemVendorId, OemParameterType), Convert.ToUInt32(OemData.Length), OemData);
                paramaterList.Add(parameter);
            }

            return paramaterList;
        }

        /// <summary>
        /// Convert parameter list to Base 64, to be set in UefiBootParametersArray Array
        /// </summary>
        /// <param name="parametersArray">Parameter List.</param>
        /// <returns>BASE64 for the parameter list</returns>
        string ConvertListToBase64(List<PARAMETER_TLV> parametersArray)
        {
            // Each entry is laid out as 2-byte vendor, 2-byte type, 4-byte length, then the value.
            // A 4-byte mask entry therefore takes 12 bytes.
            List<byte> byteList = new List<byte>();
            foreach (PARAMETER_TLV parameter in parametersArray)
            {
                byte[] byteStructType = new byte[4];
                // The 4-byte buffer assumes PARAMETER_TYPE marshals to exactly two ushorts. A
                // larger struct would overrun it.
                IntPtr unmanagedPointer = Marshal.AllocHGlobal(4);
                Marshal.StructureToPtr(parameter.Type, unmanagedPointer, true);
                Marshal.Copy(unmanagedPointer, byteStructType, 0, 4);
                Marshal.FreeHGlobal(unmanagedPointer);

                foreach (byte val in byteStructType)
                {
                    byteList.Add(val);
                }

                // The length is written in machine byte order, like the mask.
                byte[] byteLenght = BitConverter.GetBytes(parameter.Length);
                foreach (byte val in byteLenght)
                {
                    byteList.Add(val);
                }

                foreach (byte val in parameter.Value)
                {
                    byteList.Add(val);
                }
            }

            // The firmware receives the whole TLV stream as a single Base64 string.
            var base64 = Convert.ToBase64String(byteList.ToArray());
            return base64;
        }
    }
}
