using System.Collections.Generic;
using Intel.Manageability.AccessMonitor;
using Intel.Manageability.Events;

namespace Intel.Manageability.RemotePlatformErase
{
    /// <summary>
    /// The Remote Platform Erase functionality of Intel AMT (from release 16.0): checks, the
    /// erase options, and setting the next boot to erase the platform.
    /// </summary>
    public interface IRemotePlatformErase
    {
        /// <summary>
        /// The erase options that the device supports; read from the device on each access.
        /// </summary>
        RPEEraseOptions EraseOptions { get; }

        bool IsRPEEnabledInBIOS();
        bool IsRPEEnabledInAMT();
        void EnableRPEInAMT();
        void DisableRPEInAMT(BootEnabledState bootServiceState);
        RPEEraseOptions GetRPEEraseOptions();
        ushort GetOemVendorID();
        void SetNextBootToRPE(RPEEraseOptions eraseOptions, string ssdPass, string psid, ushort OemVendorId = 0xffff, ushort OemParameterType = 0xffff, byte[] OemData = null);
        void SubscribeToRPEEvents();
        IEnumerable<Record> GetRPEEventsFromEventLog(uint startIndex, uint numOfRecords);
        List<AuditRecord> GetMEUnconfigureRecordFromAuditLog();
    }
}
