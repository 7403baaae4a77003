using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Manageability.RemotePlatformErase;
using Intel.Manageability.Impl;
using Intel.Manageability.Utils;
using Intel.Manageability.BootControl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Events;
using Intel.Manageability.AccessMonitor;
using System.Runtime.InteropServices;

namespace Intel.Manageability.RemotePlatformErase
{
    /// <summary>
    /// Type-length-value parameter definition
    /// </summary>
    public struct PARAMETER_TLV
    {
        public PARAMETER_TYPE Type;
        public uint Length;
        public byte[] Value;

        public PARAMETER_TLV(PARAMETER_TYPE type, uint length, byte[] value)
        {
            this.Type = type;
            this.Length = length;
            this.Value = value;
        }
    }

    /// <summary>
    /// Parameter type definition made of vendor ID and parameter type ID
    /// </summary>
    public struct PARAMETER_TYPE
    {
        public ushort VendorID;
        public ushort ParameterTypeID;

        public PARAMETER_TYPE(ushort vendorId, ushort typeId)
        {
            this.VendorID = vendorId;
            this.ParameterTypeID = typeId;
        }
    }


    /// <summary>
    /// Class that defines the available erase options in RPE
    /// </summary>
    [ComVisible(false)]
    public class RPEEraseOptions
    {
        /// <summary>
        /// gets or sets if all SSD devices perform secure erase action
        /// </summary>
        public bool SecureEraseAllSSDs
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets if TPM device perform TPM clear action
        /// </summary>
        public bool TPMClear
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets if OEM action called to perform custom action
        /// </summary>
        public bool OEMCustomAction
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets if NVRAM devices are cleared 
        /// </summary>
        public bool ClearBiosNVMVariables
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets if BIOS reload of golden configuration is called
        /// </summary>
        public bool BiosReloadOfGoldenConfig
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets if verification of Secure Erase process is enabled.
        /// </summary>
        public bool VerifyStorageErase
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets if generation of Sanitization Report is enabled.
        /// </summary>
        public bool GenerateSanitizationReport
        {
            get;
            set;
        }
    }

    internal class RemotePlatformEraseManager : BaseImpl, IRemotePlatformErase
    {
        private IRemotePlatformEraseInternal RPEInternal;
        private AMTInstanceManager amt;
        private string version;
        private const string AMT_VERSION_16 = "16.0";

        /// <summary>
        /// Initializes a new instance of the <see cref="RemotePlatformEraseManager"/> class.
        /// </summary>
        /// <param name="amtInstanceManager">The AMT instance manager.</param>
        internal RemotePlatformEraseManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            amt = amtInstanceManager;
            version = amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString();

            // Versions below 16.0 are rejected at construction, so every other member can assume
            // the WS-Man implementation exists.
            if (Utils.Utils.CompareVersions(version, AMT_VERSION_16) >= 0)
            {
                RPEInternal = new RemotePlatformEraseWSMAN(amt);
            }
            else 
            {
                throw new ManageabilityFeatureNotSupportedException("RPE is supported from Intel AMT release 16.0");
            }
        }

        /// <summary>
        /// Each read queries the firmware again, and nothing is cached.
        /// </summary>
        public RPEEraseOptions EraseOptions 
        {
            get 
            {
                try
                {
                    return RPEInternal.GetRPEEraseOptions();
                }
                catch (RPEmanageabilityException exp)
                {
                    // Unlike the other wrappers, this keeps the inner exception's message and
                    // passes its InnerException instead of the exception itself.
                    throw new RPEmanageabilityException(exp.Message, "GetRPEEraseOptions", MachineAddress, exp.Failure, exp.Tip, exp.InnerException);
                }
            }
        }


        /// <summary>
        /// Identifies if RPE is enabled in bios.
        /// </summary>
        /// <returns>True if RPE is enabled in bios</returns>
        /// <exception cref="RPEmanageabilityException">If failed</exception>
        public bool IsRPEEnabledInBIOS()
        {
            try
            {
                return RPEInternal.IsRPEEnabledInBIOS();
            }
            catch (RPEmanageabilityException exp)
            {
                throw new RPEmanageabilityException("Failed to check if RPE is enabled in BIOS", "IsRPEEnabledInBIOS", amt.WsManConnection.Address, exp.Failure, exp.Tip, exp);
            }
        }


        /// <summary>
        /// Identifies if RPE is enabled in AMT.
        /// </summary>
        /// <returns>True if RPE is enabled in AMT</returns>
        /// <exception cref="RPEmanageabilityException">if failed</exception>
        public bool IsRPEEnabledInAMT()
        {
            try
            {
                return RPEInternal.IsRPEEnabledInAMT();
            }
            catch (RPEmanageabilityException exp)
            {
                throw new RPEmanageabilityException("Failed to check if RPE is enabled in AMT", "IsRPEEnabledInAMT", amt.WsManConnection.Address, exp.Failure, exp.Tip, exp);
            }
        }


        /// <summary>
        /// Enables  RPE in AMT
        /// </summary>
        /// <exception cref="RPEmanageabilityException">if failed</exception>
        public void EnableRPEInAMT()
        {
            try
            {
                RPEInternal.EnableRPEInAMT();
            }
            catch (RPEmanageabilityException exp)
            {
                throw new RPEmanageabilityException("Failed to enable RPE on AMT", "EnableRPEInAMT", amt.WsManConnection.Address, exp.Failure, exp.Tip, exp);
            }
        }


        /// <summary>
        /// Disables RPE in AMT
        /// </summary>
        /// <param name="bootServiceState">the service state after boot</param>
        /// <exception cref="RPEmanageabilityException">if failed</exception>
        public void DisableRPEInAMT(BootEnabledState bootServiceState)
        {
            try
            {
                RPEInternal.DisableRPEInAMT(bootServiceState);
            }
            catch (RPEmanageabilityException exp)
            {
                throw new RPEmanageabilityException("Failed to disable RPE in AMT", "DisableRPEInAMT", amt.WsManConnection.Address, exp.Failure, exp.Tip, exp);
            }
        }

        /// <summary>
        /// Gets current erase config
        /// </summary>
        /// <returns>current erase config</returns>
        /// <exception cref="RPEmanageabilityException"> if failed</exception>
        public RPEEraseOptions GetRPEEraseOptions()
        {
            try
            {
                return RPEInternal.GetRPEEraseOptions();
            }
            catch (RPEmanageabilityException exp)
            {
                throw new RPEmanageabilityException("Failed to get RPE erase options", "GetRPEEraseOptions", amt.WsManConnection.Address, exp.Failure, exp.Tip, exp);
            }
        }

        public ushort GetOemVendorID()
        {
            try
            {
                return RPEInternal.GetOemVendorID();
            }
            catch (RPEmanageabilityException exp)
            {
                throw new RPEmanageabilityException("Failed to get OEM Vendor ID value", "GetOEMVendorID", amt.WsManConnection.Address, exp.Failure, exp.Tip, exp);
            }
        }

        /// <summary>
        /// sets RPE the next boot
        /// </summary>
        /// <param name="eraseOptions"></param>
        /// <param name="ssdPass"></param>
        /// <param name="psid"></param>
        /// <param name="OemVendorId"></param>
        /// <param name="OemParameterType"></param>
        /// <param name="OemData"></param>
        /// <exception cref="RPEmanageabilityException"> if failed</exception>
        public void SetNextBootToRPE(RPEEraseOptions eraseOptions, string ssdPass, string psid, ushort OemVendorId = 0xffff, ushort OemParameterType = 0xffff, byte[] OemData = null)
        {
            if (!IsRPEEraseOptionSupportedInAMT(eraseOptions))
            {
                throw new RPEmanageabilityException("Failed to set next boot to RPE - one or more of the erase options are not supported", 
                    "SetNextBootToRPE", amt.WsManConnection.Address, RPEFailure.NotSupported, string.Empty);
            }

            try
            {
                RPEInternal.SetNextBootToRPE(eraseOptions, ssdPass, psid, OemVendorId, OemParameterType, OemData);
            }
            catch (RPEmanageabilityException exp)
            {
                throw new RPEmanageabilityException("Failed to set next boot to RPE", "SetNextBootToRPE", amt.WsManConnection.Address, exp.Failure, exp.Tip, exp);
            }
        }

        /// <summary>
        /// subscribes to RPE events
        /// </summary>
        /// <exception cref="RPEmanageabilityException">if failed</exception>
        public void SubscribeToRPEEvents()
        {
            try
            {
                RPEInternal.SubscribeToRPEEvents();
            }
            catch (RPEmanageabilityException exp)
            {
                throw new RPEmanageabilityException("Failed to subscribe to RPE events in event log", "SubscribeToRPEEvents", amt.WsManConnection.Address, exp.Failure, exp.Tip, exp);
            }
        }

        /// <summary>
        /// Errors from this call and the next are not rewrapped. They reach the caller as thrown.
        /// </summary>
        public IEnumerable<Record> GetRPEEventsFromEventLog(uint startIndex, uint numOfRecords) 
        {
            return RPEInternal.GetRPEEventsFromEventLog(startIndex, numOfRecords);
        }

        public List<AuditRecord> GetMEUnconfigureRecordFromAuditLog()
        {
            return RPEInternal.GetMEUnconfigureRecordFromAuditLog();
        }

        /// <summary>
        /// Check if the RPE erase options passed are supported in AMT
        /// </summary>
        /// <param name="eraseOptions"></param>
        /// <returns></returns>
        private bool IsRPEEraseOptionSupportedInAMT(RPEEraseOptions eraseOptions)
        {
            // Each reference to EraseOptions is a separate firmware query, so up to five queries
            // are made here.
            if (eraseOptions.SecureEraseAllSSDs && !EraseOptions.SecureEraseAllSSDs)
            {
                return false;
            }
            if (eraseOptions.TPMClear && !EraseOptions.TPMClear)
            {
                return false;
            }
            if (eraseOptions.OEMCustomAction && !EraseOptions.OEMCustomAction)
            {
                return false;
            }
            if (eraseOptions.ClearBiosNVMVariables && !EraseOptions.ClearBiosNVMVariables)
            {
                return false;
            }
            if (eraseOptions.BiosReloadOfGoldenConfig && !EraseOptions.BiosReloadOfGoldenConfig)
            {
                return false;
            }

            return true;
        }
    }
}
