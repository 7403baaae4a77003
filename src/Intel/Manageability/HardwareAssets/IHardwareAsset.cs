namespace Intel.Manageability.HardwareAssets
{
    /// <summary>
    /// The hardware asset functionality of Intel AMT: the host's hardware inventory. Each
    /// property queries the device again on every read.
    /// </summary>
    public interface IHardwareAsset
    {
        BIOSInfo[] BIOSesInfo { get; }
        ComputerSystem ComputerSystem { get; }
        BaseBoard[] BaseBoards { get; }
        Processor[] CPUs { get; }
        MemoryModule[] MemoryModules { get; }
        FieldReplaceableUnit[] FRUs { get; }
        MediaDevice[] MediaDevices { get; }
        PortableBattery[] Batteries { get; }
        PortableBatteryEx[] BatteriesEx { get; }
        Sensor[] Sensors { get; }
        VproVerificationTable VproTable { get; }
        AmtInformation AmtInfo { get; }
        Fan[] Fans { get; }
        PowerSupply[] PowerSupplies { get; }

        /// <summary>
        /// Enables/disables the update of the media device table each time an IDE-R session
        /// starts: false enables the update, true disables it.
        /// </summary>
        /// <param name="enable">false to enable the update of the table, true to disable it</param>
        /// <param name="isPersistent">If true, the value is stored in the nonvolatile store.</param>
        void SetUpdateMediaDeviceTableState(bool enable, bool isPersistent);
    }
}
