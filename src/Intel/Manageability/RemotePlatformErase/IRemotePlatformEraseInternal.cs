/*
 * Declares the device-side Remote Platform Erase operations matching the public
 * IRemotePlatformErase: BIOS and AMT enablement checks, enabling and disabling the feature in AMT,
 * reading the erase options and the OEM vendor ID, setting the next boot to erase, and reading the
 * related event and audit records.
 */
using System.Collections.Generic;
using Intel.Manageability.AccessMonitor;
using Intel.Manageability.Events;

namespace Intel.Manageability.RemotePlatformErase
{
    /// <summary>
    /// Device side of the Remote Platform Erase feature. Every method except
    /// GetMEUnconfigureRecordFromAuditLog throws RPEmanageabilityException on failure.
    /// </summary>
    internal interface IRemotePlatformEraseInternal
    {
        bool IsRPEEnabledInBIOS();
        bool IsRPEEnabledInAMT();
        void EnableRPEInAMT();
        void DisableRPEInAMT(BootEnabledState bootServiceState);
        RPEEraseOptions GetRPEEraseOptions();
        ushort GetOemVendorID();
        /// <summary>
        /// When omitted, the two OEM ushort arguments default to 0xFFFF and OemData defaults to
        /// null.
        /// </summary>
        void SetNextBootToRPE(RPEEraseOptions eraseOptions, string ssdPass, string psid, ushort OemVendorId = 0xFFFF, ushort OemParameterType = 0xFFFF, byte[] OemData = null);
        void SubscribeToRPEEvents();
        IEnumerable<Record> GetRPEEventsFromEventLog(uint startIndex, uint numOfRecords);
        List<AuditRecord> GetMEUnconfigureRecordFromAuditLog();
    }
}
