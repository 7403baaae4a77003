/*
 * Declares the device-side hardware inventory queries; HardwareAssetWSMAN implements them by
 * enumerating CIM classes over WS-Management and turning each instance into one array entry.
 */
namespace Intel.Manageability.HardwareAssets
{
    /// <summary>
    /// Device side of the hardware asset feature. Each query fills its ref argument; every
    /// method throws HardwareAssetManagabilityException on failure.
    /// </summary>
    internal interface IHardwareAssetInternal
    {
        void GetBIOSInfo(ref BIOSInfo[] BIOSInfo);
        void GetComputerSystem(ref ComputerSystem ComputerSystem);
        void GetBaseBoards(ref BaseBoard[] BaseBoards);
        void GetProcessors(ref Processor[] Processors);
        void GetMemoryModules(ref MemoryModule[] MemoryModules);
        void GetFieldReplaceableUnits(ref FieldReplaceableUnit[] FieldReplaceableUnits);
        void GetMediaDevices(ref MediaDevice[] MediaDevices);
        /// <summary>
        /// Both battery queries share one generic reader in HardwareAssetWSMAN, so both fill the
        /// same PortableBattery fields.
        /// </summary>
        void GetBatteries(ref PortableBattery[] Batteries);
        void GetBatteriesEx(ref PortableBatteryEx[] BatteriesEx);
        void GetSensors(ref Sensor[] Sensors);
        void GetVproTable(ref VproVerificationTable VproTable);
        void GetAmtInfo(ref AmtInformation AmtInfo);
        void GetFanInfo(ref Fan[] Fan);
        void GetPowerSupplyInfo(ref PowerSupply[] powerSupply);
        /// <summary>
        /// As on IHardwareAsset, enable set to false turns the table update on; HardwareAssetWSMAN
        /// accepts the call and does nothing.
        /// </summary>
        void SetUpdateMediaDeviceTableState(bool enable, bool isPersistent);
    }
}
