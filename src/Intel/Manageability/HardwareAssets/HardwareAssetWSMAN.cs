using System;
using System.Collections.Generic;
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Impl;

namespace Intel.Manageability.HardwareAssets
{
    /// <summary>
    /// Reads the hardware inventory from the device's CIM classes over WS-Management. Each
    /// failure is rethrown as HardwareAssetManagabilityException (GeneralError) with the source
    /// set to the operation name.
    /// </summary>
    internal class HardwareAssetWSMAN : CimFrameworkBase, IHardwareAssetInternal
    {
        private AMTInstanceManager amt;
        private string machineAddress;

        /// <summary>
        /// Reads nothing from amt.HardwareAsset: the manager that this backend belongs to is not
        /// stored there yet while it is being built.
        /// </summary>
        public HardwareAssetWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.amt = amtInstanceManager;
            this.Client = amt.WsManClient;
            this.Connection = amt.WsManConnection;
            this.machineAddress = amt.ConnectionInfoEX.Host;
        }

        /// <summary>
        /// The conversion helpers (codes to enums, GUID text to bytes) live on the manager.
        /// </summary>
        private HardwareAssetManager Helpers
        {
            get { return (HardwareAssetManager)amt.HardwareAsset; }
        }

        /// <summary>
        /// One entry per CIM_BIOSElement. The characteristics are not reported here and stay false.
        /// </summary>
        public void GetBIOSInfo(ref BIOSInfo[] BIOSInfo)
        {
            try
            {
                List<IManagedInstance> bioses = EnumerateInstances("CIM_BIOSElement");
                BIOSInfo = new BIOSInfo[bioses.Count];
                for (int i = 0; i < bioses.Count; i++)
                {
                    BIOSInfo[i] = new BIOSInfo();
                    BIOSInfo[i].Vendor = Text(bioses[i], "Manufacturer");
                    BIOSInfo[i].Version = Text(bioses[i], "Version");
                    BIOSInfo[i].ReleaseDate = Text(bioses[i], "ReleaseDate");
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetBIOSInfo", machineAddress, HardwareAssetFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// Identity from CIM_Chassis; the UUID from CIM_ComputerSystemPackage.PlatformGUID (32 hex
        /// digits, read in text order).
        /// </summary>
        public void GetComputerSystem(ref ComputerSystem ComputerSystem)
        {
            try
            {
                IManagedInstance chassis = Connection.NewReference("CIM_Chassis").Get();
                IManagedInstance package = Connection.NewReference("CIM_ComputerSystemPackage").Get();
                ComputerSystem = new ComputerSystem();
                ComputerSystem.Manufacturer = Text(chassis, "Manufacturer");
                ComputerSystem.Product = Text(chassis, "Model");
                ComputerSystem.Version = Text(chassis, "Version");
                ComputerSystem.SerialNumber = Text(chassis, "SerialNumber");
                ComputerSystem.UUID = new Guid(Helpers.ConvertGUIDStringToByteArray(Text(package, "PlatformGUID")));
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetComputerSystem", machineAddress, HardwareAssetFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// One entry per CIM_Card. The asset tag is the card's Tag.
        /// </summary>
        public void GetBaseBoards(ref BaseBoard[] BaseBoards)
        {
            try
            {
                List<IManagedInstance> cards = EnumerateInstances("CIM_Card");
                BaseBoards = new BaseBoard[cards.Count];
                for (int i = 0; i < cards.Count; i++)
                {
                    BaseBoards[i] = new BaseBoard();
                    BaseBoards[i].Manufacturer = Text(cards[i], "Manufacturer");
                    BaseBoards[i].Product = Text(cards[i], "Model");
                    BaseBoards[i].Version = Text(cards[i], "Version");
                    BaseBoards[i].SerialNumber = Text(cards[i], "SerialNumber");
                    BaseBoards[i].AssetTag = Text(cards[i], "Tag");
                    BaseBoards[i].Replaceable = Text(cards[i], "Replaceable") == "true";
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetBaseBoards", machineAddress, HardwareAssetFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// One entry per CIM_Processor. Manufacturer and version come from the CIM_Chip at the
        /// same position in its enumeration; without one they stay empty.
        /// </summary>
        public void GetProcessors(ref Processor[] Processors)
        {
            try
            {
                List<IManagedInstance> processors = EnumerateInstances("CIM_Processor");
                List<IManagedInstance> chips = EnumerateInstances("CIM_Chip");
                Processors = new Processor[processors.Count];
                for (int i = 0; i < processors.Count; i++)
                {
                    Processors[i] = new Processor();
                    Processors[i].Stepping = Text(processors[i], "Stepping");
                    Processors[i].Role = Text(processors[i], "Role");
                    Processors[i].PhysicalPosition = Text(processors[i], "DeviceID");
                    Processors[i].MaxClockSpeed = Number(processors[i], "MaxClockSpeed");
                    Processors[i].CurrentClockSpeed = Number(processors[i], "CurrentClockSpeed");
                    Processors[i].ExternalBusClockSpeed = Number(processors[i], "ExternalBusClockSpeed");
                    // CIM_Processor codes "Other" as 7; the helper expects 5.
                    int status = (int)Number(processors[i], "CPUStatus");
                    Processors[i].Status = Helpers.ProcessorStatusFromInt(status == 7 ? 5 : status);
                    Processors[i].Family = Helpers.ProcessorFamilyFromInt((int)Number(processors[i], "Family"));
                    Processors[i].UpgradeInformation = Helpers.ProcessorUpgradeFromInt((int)Number(processors[i], "UpgradeMethod"));
                    Processors[i].Manufacturer = i < chips.Count ? Text(chips[i], "Manufacturer") : string.Empty;
                    Processors[i].Version = i < chips.Count ? Text(chips[i], "Version") : string.Empty;
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetProcessors", machineAddress, HardwareAssetFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// One entry per CIM_PhysicalMemory. Capacity is in bytes, FormFactor uses the SMBIOS
        /// codes (9 DIMM, 13 SODIMM) and MemoryType the CIM codes (24 DDR3, 26 DDR4, 34 DDR5).
        /// </summary>
        public void GetMemoryModules(ref MemoryModule[] MemoryModules)
        {
            try
            {
                List<IManagedInstance> modules = EnumerateInstances("CIM_PhysicalMemory");
                MemoryModules = new MemoryModule[modules.Count];
                for (int i = 0; i < modules.Count; i++)
                {
                    MemoryModules[i] = new MemoryModule();
                    MemoryModules[i].Capacity = BigNumber(modules[i], "Capacity");
                    MemoryModules[i].FormFactor = Helpers.FormFactorEnumFromInt((int)Number(modules[i], "FormFactor"));
                    MemoryModules[i].Type = Helpers.MemoryTypeEnumFromInt((int)Number(modules[i], "MemoryType"));
                    MemoryModules[i].Speed = Number(modules[i], "Speed");
                    MemoryModules[i].Manufacturer = Text(modules[i], "Manufacturer");
                    MemoryModules[i].SerialNumber = Text(modules[i], "SerialNumber");
                    MemoryModules[i].AssetTag = Text(modules[i], "Tag");
                    MemoryModules[i].PartNumber = Text(modules[i], "PartNumber");
                    MemoryModules[i].BankLabel = Text(modules[i], "BankLabel");
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetMemoryModules", machineAddress, HardwareAssetFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// One entry per CIM_PCIDevice. DeviceID is the PCI device ID (PCIDeviceID) as decimal
        /// text; DeviceLocation is the PCI routing ID (bus << 8 | device << 3 | function).
        /// </summary>
        public void GetFieldReplaceableUnits(ref FieldReplaceableUnit[] FieldReplaceableUnits)
        {
            try
            {
                List<IManagedInstance> devices = EnumerateInstances("CIM_PCIDevice");
                FieldReplaceableUnits = new FieldReplaceableUnit[devices.Count];
                for (int i = 0; i < devices.Count; i++)
                {
                    FieldReplaceableUnits[i] = new FieldReplaceableUnit();
                    FieldReplaceableUnits[i].VendorID = (ushort)Number(devices[i], "VendorID");
                    FieldReplaceableUnits[i].DeviceID = Text(devices[i], "PCIDeviceID");
                    FieldReplaceableUnits[i].RevisionID = (byte)Number(devices[i], "RevisionID");
                    FieldReplaceableUnits[i].ProgIf = (byte)Number(devices[i], "ProgrammingInterface");
                    FieldReplaceableUnits[i].Subclass = (byte)Number(devices[i], "SubClassCode");
                    FieldReplaceableUnits[i].ClassCode = (byte)Number(devices[i], "ClassCode");
                    FieldReplaceableUnits[i].SubvendorID = (ushort)Number(devices[i], "SubsystemVendorID");
                    FieldReplaceableUnits[i].SubsystemID = (ushort)Number(devices[i], "SubsystemID");
                    FieldReplaceableUnits[i].DeviceLocation = (ushort)(Number(devices[i], "BusNumber") << 8 | Number(devices[i], "DeviceNumber") << 3 | Number(devices[i], "FunctionNumber"));
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetFieldReplaceableUnits", machineAddress, HardwareAssetFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// One entry per CIM_MediaAccessDevice (MaxMediaSize in KB; Capabilities 4 writable, 7
        /// removable, 10 SMART). Model and serial number come from the CIM_PhysicalPackage at
        /// the same position in its enumeration; without one they stay empty.
        /// </summary>
        public void GetMediaDevices(ref MediaDevice[] MediaDevices)
        {
            try
            {
                List<IManagedInstance> devices = EnumerateInstances("CIM_MediaAccessDevice");
                List<IManagedInstance> packages = EnumerateInstances("CIM_PhysicalPackage");
                MediaDevices = new MediaDevice[devices.Count];
                for (int i = 0; i < devices.Count; i++)
                {
                    MediaDevices[i] = new MediaDevice();
                    MediaDevices[i].ModelNumber = i < packages.Count ? Text(packages[i], "Model") : string.Empty;
                    MediaDevices[i].SerialNumber = i < packages.Count ? Text(packages[i], "SerialNumber") : string.Empty;
                    MediaDevices[i].MaxMediaSize = BigNumber(devices[i], "MaxMediaSize");
                    IWsmanItem capabilities = devices[i].GetProperty("Capabilities");
                    for (int c = 0; c < capabilities.Count; c++)
                    {
                        switch (capabilities.Item(c).ToString())
                        {
                            case "4": MediaDevices[i].Capabilities.Writable = true; break;
                            case "7": MediaDevices[i].Capabilities.Removable_Media = true; break;
                            case "10": MediaDevices[i].Capabilities.SMART_Notification = true; break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetMediaDevices", machineAddress, HardwareAssetFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// One entry per CIM_PortableBattery (DesignCapacity in mWh, multiplier included; DesignVoltage
        /// in mV; Chemistry the SMBIOS device chemistry code). The SBDS serial number, chemistry and
        /// manufacture date and the OEM value are not reported here and stay unset.
        /// </summary>
        public void GetBatteries(ref PortableBattery[] Batteries)
        {
            Batteries = ReadBatteries<PortableBattery>("GetBatteries");
        }

        public void GetBatteriesEx(ref PortableBatteryEx[] BatteriesEx)
        {
            BatteriesEx = ReadBatteries<PortableBatteryEx>("GetBatteriesEx");
        }

        private T[] ReadBatteries<T>(string operation) where T : PortableBattery, new()
        {
            try
            {
                List<IManagedInstance> batteries = EnumerateInstances("CIM_PortableBattery");
                T[] result = new T[batteries.Count];
                for (int i = 0; i < batteries.Count; i++)
                {
                    result[i] = new T();
                    result[i].DeviceName = Text(batteries[i], "Name");
                    result[i].Location = Text(batteries[i], "Location");
                    result[i].Manufacturer = Text(batteries[i], "Manufacturer");
                    result[i].ManufactureDate = Text(batteries[i], "ManufactureDate");
                    result[i].SerialNumber = Text(batteries[i], "SerialNumber");
                    result[i].SBDSVersionNumber = Text(batteries[i], "SmartBatteryVersion");
                    result[i].DesignCapacity = Number(batteries[i], "DesignCapacity");
                    result[i].DesignVoltage = (ushort)BigNumber(batteries[i], "DesignVoltage");
                    result[i].DesignCapacityMultiplier = (byte)Number(batteries[i], "CapacityMultiplier");
                    result[i].MaximumErrorInBatteryData = (byte)Number(batteries[i], "MaxBatteryError");
                    result[i].DeviceChemistryX = (byte)Number(batteries[i], "Chemistry");
                }
                return result;
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, operation, machineAddress, HardwareAssetFailure.GeneralError, "", e);
            }
        }

        /// <summary>
        /// No vPro table is read; the result is always marked invalid. The AMT info, sensor, fan
        /// and power supply methods below likewise return one placeholder marked invalid.
        /// </summary>
        public void GetVproTable(ref VproVerificationTable VproTable)
        {
            VproTable = new VproVerificationTable();
            VproTable.TableValid = false;
        }

        public void GetAmtInfo(ref AmtInformation AmtInfo)
        {
            AmtInfo = new AmtInformation();
            AmtInfo.DataValid = false;
        }

        public void GetSensors(ref Sensor[] Sensors)
        {
            Sensors = new Sensor[1];
            Sensors[0] = new Sensor();
            Sensors[0].DataValid = false;
        }

        public void GetFanInfo(ref Fan[] Fan)
        {
            Fan = new Fan[1];
            Fan[0] = new Fan();
            Fan[0].DataValid = false;
        }

        public void GetPowerSupplyInfo(ref PowerSupply[] powerSupply)
        {
            powerSupply = new PowerSupply[1];
            powerSupply[0] = new PowerSupply();
            powerSupply[0].DataValid = false;
        }

        /// <summary>
        /// There is no media device table setting over this interface, so the call does nothing.
        /// </summary>
        public void SetUpdateMediaDeviceTableState(bool enable, bool isPersistent)
        {
        }

        private List<IManagedInstance> EnumerateInstances(string className)
        {
            List<IManagedInstance> instances = new List<IManagedInstance>();
            foreach (IWsmanItem item in Connection.NewReference("SELECT * FROM " + className).Enumerate())
            {
                instances.Add(item.Object);
            }
            return instances;
        }

        /// <summary>
        /// The property as text; empty when the instance does not have it.
        /// </summary>
        private static string Text(IManagedInstance instance, string name)
        {
            IWsmanItem item = instance.GetProperty(name);
            return item.IsNull ? string.Empty : item.ToString();
        }

        /// <summary>
        /// The property as a number; 0 when the instance does not have it.
        /// </summary>
        private static uint Number(IManagedInstance instance, string name)
        {
            IWsmanItem item = instance.GetProperty(name);
            return item.IsNull ? 0 : uint.Parse(item.ToString());
        }

        private static ulong BigNumber(IManagedInstance instance, string name)
        {
            IWsmanItem item = instance.GetProperty(name);
            return item.IsNull ? 0 : ulong.Parse(item.ToString());
        }
    }
}
