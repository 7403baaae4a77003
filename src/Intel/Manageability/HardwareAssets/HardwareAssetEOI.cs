/*
 * Reads hardware inventory from a remote management engine through a SOAP hardware-asset service,
 * and unpacks each raw record byte by byte into the library's asset objects. Each reader asks
 * GetData, or the service directly for batteries, for one asset type. It then walks each returned
 * AssetData buffer with a running offset: first a 4-byte length field, then fixed-width integers
 * and 65-byte string slots decoded by the HardwareAssetManager reached through amt. Failures are
 * rethrown as HardwareAssetManagabilityException tagged with the method name and host. The
 * VproTable, AmtInfo, sensor, fan and power-supply calls read nothing and return objects whose
 * valid flag is false.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Web.Services.Protocols;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Utilities;
using Intel.Manageability.HardwareAssets;
using AMTInstanceManagers;
using HardwareAssetInterface;

namespace Intel.Manageability.HardwareAssets
{
    internal class HardwareAssetEOI : IHardwareAssetInternal, IDisposable
    {
        private string version;
        private Intel.Manageability.Impl.AMTInstanceManager amt;
        private string machineAddress;
        /// <summary>
        /// Maps the processor role byte onto a name: 1 gives Other, 2 Unknown, 3 Central, 4 Math, 5
        /// DSP and 6 Video. Any other byte, such as 0, has no member, so ToString in GetProcessors
        /// yields its digits, for example "0".
        /// </summary>
        private enum ProccesorType
        {
            Other=1,
            Unknown,
            Central,
            Math,
            DSP,
            Video
        };

        /// <summary>
        /// Created once in the constructor and shared by GetData and GetBatteries; Dispose releases
        /// it, so no reader should be called after Dispose.
        /// </summary>
        HardwareAssetInterface.HardwareAssetService _HWAssetService;
        /// <summary>
        /// Captures the host for error messages and joins the major and minor numbers with a dot
        /// for the version. The SOAP service is built and given the connection info here, so it is
        /// ready before any reader runs.
        /// </summary>
        public HardwareAssetEOI(Intel.Manageability.Impl.AMTInstanceManager amtInstanceManager)
        {
            amt = amtInstanceManager;

            version = amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString();
            machineAddress = amt.ConnectionInfoEX.Host;

            _HWAssetService = new HardwareAssetInterface.HardwareAssetService();
            HLAPI.General.SOAPConnection.SOAPServiceInit(_HWAssetService, amtInstanceManager.ConnectionInfoEX);
        }

        #region Bios

        /// <summary>
        /// Decodes one BIOSInfo per returned record. The ref array is replaced by a new one sized
        /// from the count the service reports, and each record starts again at offset 0. The layout
        /// is three 65-byte strings at offsets 4, 69 and 134, then the characteristics word at 200.
        /// </summary>
        public void GetBIOSInfo(ref BIOSInfo[] BIOSInfo)
        {
            try
            {
                uint countReturned;
                HardwareAssetInterface.AssetDataType[] assetDataType;
                GetData(AssetType.AssetType_BIOS, out countReturned, out assetDataType);

                // A count of 0 yields an empty array and the loop never runs.
                BIOSInfo = new BIOSInfo[countReturned];

                for (int i = 0; i < countReturned; i++)
                {
                    int offset = 0;
                    BIOSInfo[i] = new BIOSInfo();
                    offset += sizeof(int); // skip the length field

                    // Each string is decoded by the manager's ConvertToString with
                    // CommonAssetSize.CommonByteArrayLength as its length, while the offset moves
                    // on by a fixed 65 bytes regardless.
                    BIOSInfo[i].Vendor = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    BIOSInfo[i].Version = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    BIOSInfo[i].ReleaseDate = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    offset++; // Offset by a byte to match EOI return payload which is offset by a byte. 
                    // Only bits 3 through 19 and bit 31 are tested below. Each set bit turns on
                    // one flag, and a clear bit leaves that flag at whatever a new BIOSInfo holds.
                    uint bios_characteristics_table = BitConverter.ToUInt32(assetDataType[i].AssetData, offset);

                    // Example: a word of 0x00000090 has bits 4 and 7 set, so only ISA and PCI
                    // become true.
                    if ((bios_characteristics_table & 0x00000008u) != 0)
                        BIOSInfo[i].BIOS_characteristics_not_supported = true;
                    if ((bios_characteristics_table & 0x00000010u) != 0)
                        BIOSInfo[i].ISA = true;
                    if ((bios_characteristics_table & 0x00000020u) != 0)
                        BIOSInfo[i].MCA = true;
                    if ((bios_characteristics_table & 0x00000040u) != 0)
                        BIOSInfo[i].EISA = true;
                    if ((bios_characteristics_table & 0x00000080u) != 0)
                        BIOSInfo[i].PCI = true;
                    if ((bios_characteristics_table & 0x00000100u) != 0)
                        BIOSInfo[i].PC_card = true;
                    if ((bios_characteristics_table & 0x00000200u) != 0)
                        BIOSInfo[i].PnP = true;
                    if ((bios_characteristics_table & 0x00000400u) != 0)
                        BIOSInfo[i].APM = true;
                    if ((bios_characteristics_table & 0x00000800u) != 0)
                        BIOSInfo[i].BIOS_upgradeable = true;
                    if ((bios_characteristics_table & 0x00001000u) != 0)
                        BIOSInfo[i].BIOS_shadowing_allowed = true;
                    if ((bios_characteristics_table & 0x00002000u) != 0)
                        BIOSInfo[i].VL_VESA = true;
                    if ((bios_characteristics_table & 0x00004000u) != 0)
                        BIOSInfo[i].ESCD = true;
                    if ((bios_characteristics_table & 0x00008000u) != 0)
                        BIOSInfo[i].CD_Boot = true;
                    if ((bios_characteristics_table & 0x00010000u) != 0)
                        BIOSInfo[i].Selectable_boot = true;
                    if ((bios_characteristics_table & 0x00020000u) != 0)
                        BIOSInfo[i].BIOS_ROM_socketed = true;
                    if ((bios_characteristics_table & 0x00040000u) != 0)
                        BIOSInfo[i].Boot_from_PC_card = true;
                    if ((bios_characteristics_table & 0x00080000u) != 0)
                        BIOSInfo[i].EDD_spec = true;
                    // Bits 20 to 30 are never examined, so they have no effect on the result.
                    if ((bios_characteristics_table & 0x80000000u) != 0)
                        BIOSInfo[i].NEC_PC_98 = true;
                }
            }
            catch (Exception e)
            {
                // Any failure ends here, whether from GetData or from a buffer too short for the
                // offsets read. Only the message is kept, so a GetData failure arrives as "Failed
                // to get the data".
                throw new HardwareAssetManagabilityException(e.Message, "GetBIOSInfo", machineAddress, HardwareAssetFailure.GeneralError, "");
            }
        }

        #endregion Bios

        #region ComputerSystem

        /// <summary>
        /// Reads only the first record, even if the service returns more. If none is returned,
        /// indexing element 0 throws and the catch turns it into a
        /// HardwareAssetManagabilityException. The layout is four 65-byte strings at offsets 4, 69,
        /// 134 and 199, then 16 UUID bytes at 264.
        /// </summary>
        public void GetComputerSystem(ref ComputerSystem ComputerSystem)
        {
            try
            {
                uint countReturned;
                HardwareAssetInterface.AssetDataType[] assetDataType;
                GetData(AssetType.AssetType_ComputerSystem, out countReturned, out assetDataType);
                ComputerSystem = new ComputerSystem();

                int offset = 0;
                offset += sizeof(int); // skip the length field

                ComputerSystem.Manufacturer = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[0].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                offset += 65;

                ComputerSystem.Product = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[0].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                offset += 65;

                ComputerSystem.Version = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[0].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                offset += 65;

                ComputerSystem.SerialNumber = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[0].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                offset += 65;

                // Builds a 32-character lowercase hex string from the 16 UUID bytes in buffer
                // order; for example, bytes 0x0A, 0xFF become "0aff". The manager's
                // ConvertGUIDStringToByteArray then turns that string into the bytes passed to the
                // Guid constructor.
                StringBuilder stb = new StringBuilder();
                for (int i = 0; i < 16; i++)
                {
                    stb.Append(assetDataType[0].AssetData[offset + i].ToString("x2"));
                }
                ComputerSystem.UUID = new Guid(((HardwareAssetManager)amt.HardwareAsset).ConvertGUIDStringToByteArray(stb.ToString()));
            }
            catch (Exception e)
            {
                 throw new HardwareAssetManagabilityException(e.Message, "GetComputerSystem", machineAddress, HardwareAssetFailure.GeneralError, "");
            }
        }

        #endregion ComputerSystem

        #region BaseBoard

        /// <summary>
        /// Decodes one BaseBoard per record: five 65-byte strings at offsets 4, 69, 134, 199 and
        /// 264, then one flag byte at 329.
        /// </summary>
        public void GetBaseBoards(ref BaseBoard[] BaseBoards)
        {
            try
            {
                uint countReturned;
                HardwareAssetInterface.AssetDataType[] assetDataType;
                GetData(AssetType.AssetType_Baseboard, out countReturned, out assetDataType);

                BaseBoards = new BaseBoard[countReturned];
                for (int i = 0; i < countReturned; i++)
                {
                    int offset = 0;
                    BaseBoards[i] = new BaseBoard();
                    offset += sizeof(int); // skip the length field

                    BaseBoards[i].Manufacturer = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    BaseBoards[i].Product = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    BaseBoards[i].Version = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    BaseBoards[i].SerialNumber = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    BaseBoards[i].AssetTag = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    // Only a byte of exactly 1 counts as replaceable; 0, 2 or any other value
                    // gives false.
                    BaseBoards[i].Replaceable = assetDataType[i].AssetData[offset] == 1 ? true : false;
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetBaseBoards", machineAddress, HardwareAssetFailure.GeneralError, "");
            }
        }
        #endregion BaseBoard

        #region Processor

        /// <summary>
        /// Per record, the signature is at offset 4 and a skipped 4-byte feature word at 8. Max and
        /// current clock follow at 12 and 14, then single bytes for status, role, family and
        /// upgrade at 16 to 19, and an ignored byte at 20. The 65-byte strings for position,
        /// manufacturer and version sit at 21, 86 and 151.
        /// </summary>
        public void GetProcessors(ref Processor[] Processors)
        {
            try
            {
                uint countReturned;
                HardwareAssetInterface.AssetDataType[] assetDataType;
                GetData(AssetType.AssetType_Processor, out countReturned, out assetDataType);

                Processors = new Processor[countReturned];
                for (int i = 0; i < countReturned; i++)
                {
                    int offset = 0;
                    Processors[i] = new Processor();
                    offset += sizeof(int); // skip the length field

                    uint signature = BitConverter.ToUInt32(assetDataType[i].AssetData, offset);
                    // Stepping is the low four bits of the signature: 0x12345 gives 5, stored as
                    // the string "5".
                    Processors[i].Stepping = (signature & 0xF).ToString();
                    offset += sizeof(uint);

                    offset += sizeof(uint); //skip processor features

                    Processors[i].MaxClockSpeed = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    offset += sizeof(ushort);

                    Processors[i].CurrentClockSpeed = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    offset += sizeof(ushort);

                    // Status, family and upgrade bytes are each mapped by a HardwareAssetManager
                    // helper, while the role byte goes through the local ProccesorType enum
                    // instead.
                    Processors[i].Status = ((HardwareAssetManager)amt.HardwareAsset).ProcessorStatusFromInt(assetDataType[i].AssetData[offset]);
                    offset++;

                    Processors[i].Role = ((ProccesorType)(assetDataType[i].AssetData[offset])).ToString();
                    offset++;

                    Processors[i].Family = ((HardwareAssetManager)amt.HardwareAsset).ProcessorFamilyFromInt(assetDataType[i].AssetData[offset]);
                    offset++;

                    Processors[i].UpgradeInformation = ((HardwareAssetManager)amt.HardwareAsset).ProcessorUpgradeFromInt(assetDataType[i].AssetData[offset]);
                    offset++;

                    offset++; // On EOI, cache n/a

                    Processors[i].PhysicalPosition = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    Processors[i].ExternalBusClockSpeed = 0; //not supported in EOI;

                    // On UUID, the OEMString is converted to maufacture & version.
                    // But the amt.Hardware.GetProcessors(out Processors) gets manufacture & version from AssetData

                    Processors[i].Manufacturer = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                 
                    offset += 65;
                    // Version is the last field read, so the offset is not advanced after it.
                    Processors[i].Version = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetProcessors", machineAddress, HardwareAssetFailure.GeneralError, "");
            }
        }
        #endregion Processor

        #region Memory

        /// <summary>
        /// Per record, the capacity word is at offset 4, with form factor and type bytes at 6 and
        /// 7. Two skipped bytes at 8 come before speed at 10. The 65-byte strings for manufacturer,
        /// serial number, asset tag and part number follow at 12, 77, 142 and 207.
        /// </summary>
        public void GetMemoryModules(ref MemoryModule[] MemoryModules)
        {
            try
            {
                uint countReturned;
                HardwareAssetInterface.AssetDataType[] assetDataType;
                GetData(AssetType.AssetType_MemoryModule, out countReturned, out assetDataType);

                MemoryModules = new MemoryModule[countReturned];
                for (int i = 0; i < countReturned; i++)
                {
                    int offset = 0;
                    MemoryModules[i] = new MemoryModule();
                    offset += sizeof(int); // skip the length field

                    MemoryModules[i].Capacity = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    // Bit 15 selects the unit and the low 15 bits hold the size, which both
                    // branches scale up. Example: 0x8200 gives 512 * 1024 = 524288, while 0x0010
                    // gives 16 * 1024 * 1024 = 16777216.
                    if ((MemoryModules[i].Capacity & 0x8000) != 0)
                    {
                        MemoryModules[i].Capacity = (MemoryModules[i].Capacity & 0x7FFF) * 1024;  // capacity is in kilobyte.
                    }
                    else
                    {
                        MemoryModules[i].Capacity = (MemoryModules[i].Capacity & 0x7FFF) * 1024 * 1024; // capacity is in megabyte
                    }
                    offset += sizeof(ushort);

                    MemoryModules[i].FormFactor = ((HardwareAssetManager)amt.HardwareAsset).FormFactorEnumFromInt(assetDataType[i].AssetData[offset]);
                    offset++;

                    MemoryModules[i].Type = ((HardwareAssetManager)amt.HardwareAsset).MemoryTypeEOIEnumFromInt(assetDataType[i].AssetData[offset]);
                    offset++;

                    offset += sizeof(short);

                    MemoryModules[i].Speed = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    offset += sizeof(ushort);

                    MemoryModules[i].Manufacturer = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    MemoryModules[i].SerialNumber = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    MemoryModules[i].AssetTag = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    MemoryModules[i].PartNumber = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, CommonAssetSize.CommonByteArrayLength);
                    // No bank label is read from the record, so every module reports the fixed
                    // text "Unknown".
                    MemoryModules[i].BankLabel = "Unknown";
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetMemoryModules", machineAddress, HardwareAssetFailure.GeneralError, "");
            }
        }
        #endregion Memory

        #region FRU

        /// <summary>
        /// Per record, the vendor ID is at offset 4, and the device ID at 6 is kept as its decimal
        /// string (0x1234 becomes "4660"). Revision, ProgIf, subclass and class bytes follow at 8
        /// to 11, then the subvendor, subsystem and device location words at 12, 14 and 16.
        /// </summary>
        public void GetFieldReplaceableUnits(ref FieldReplaceableUnit[] FieldReplaceableUnits)
        {
            try
            {
                uint countReturned;
                HardwareAssetInterface.AssetDataType[] assetDataType;
                GetData(AssetType.AssetType_FRU, out countReturned, out assetDataType);

                FieldReplaceableUnits = new FieldReplaceableUnit[countReturned];
                int offset = 0;
                for (int i = 0; i < countReturned; i++)
                {
                    offset = 0;
                    FieldReplaceableUnits[i] = new FieldReplaceableUnit();
                    offset += sizeof(int); // skip the length field

                    FieldReplaceableUnits[i].VendorID = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    offset += 2;

                    FieldReplaceableUnits[i].DeviceID = BitConverter.ToUInt16(assetDataType[i].AssetData, offset).ToString();
                    offset += 2;

                    FieldReplaceableUnits[i].RevisionID = assetDataType[i].AssetData[offset];
                    offset++;

                    FieldReplaceableUnits[i].ProgIf = assetDataType[i].AssetData[offset];
                    offset++;

                    FieldReplaceableUnits[i].Subclass = assetDataType[i].AssetData[offset];
                    offset++;

                    FieldReplaceableUnits[i].ClassCode = assetDataType[i].AssetData[offset];
                    offset++;

                    FieldReplaceableUnits[i].SubvendorID = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    offset += 2;

                    FieldReplaceableUnits[i].SubsystemID = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    offset += 2;

                    FieldReplaceableUnits[i].DeviceLocation = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetFieldReplaceableUnits", machineAddress, HardwareAssetFailure.GeneralError, "");
            }
        }

        #endregion FRU

        #region MediaDevice

        /// <summary>
        /// Per record, a 40-byte model number is at offset 4 and a 20-byte serial number at 44.
        /// Three 16-bit words follow at 64, 66 and 68 (protocol, command capabilities, feature
        /// capabilities), then an 8-byte maximum size at 70.
        /// </summary>
        public void GetMediaDevices(ref MediaDevice[] MediaDevices)
        {
            try
            {
                uint countReturned;
                HardwareAssetInterface.AssetDataType[] assetDataType;
                GetData(AssetType.AssetType_MediaDevice, out countReturned, out assetDataType);

                MediaDevices = new MediaDevice[countReturned];

                for (int i = 0; i < countReturned; i++)
                {
                    MediaDevices[i] = new MediaDevice();
                    int offset = 0;
                    offset += sizeof(int); // skip the length field

                    // Model and serial use their own widths of 40 and 20 bytes, not the 65-byte
                    // slots used by the other readers.
                    MediaDevices[i].ModelNumber = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, 40);
                    offset += 40;

                    MediaDevices[i].SerialNumber = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(assetDataType[i].AssetData, offset, 20);
                    offset += 20;

                    ushort substructProtocol = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    offset += sizeof(ushort);

                    ushort substructCapabilitesCommand = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    offset += sizeof(ushort);

                    ushort substructCapabilitesFeat = BitConverter.ToUInt16(assetDataType[i].AssetData, offset);
                    offset += sizeof(ushort);

                    // A capability counts as present if its bit is set in either the command word
                    // or the feature word: bit 0 for SMART notification and bit 12 for writable.
                    // Removable media comes only from bit 7 of the protocol word.
                    if ((substructCapabilitesCommand & 0x01) != 0 || (substructCapabilitesFeat & 0x01) != 0)
                    {
                        MediaDevices[i].Capabilities.SMART_Notification = true;
                    }

                    if ((substructCapabilitesCommand & 0x1000) != 0 || (substructCapabilitesFeat & 0x1000) != 0)
                    {
                        MediaDevices[i].Capabilities.Writable = true;
                    }

                    if ((substructProtocol & 0x80) != 0)
                    {
                        MediaDevices[i].Capabilities.Removable_Media = true;
                    }

                    MediaDevices[i].MaxMediaSize = BitConverter.ToUInt64(assetDataType[i].AssetData, offset);
                    // Integer division by 1000 drops the remainder: 500107862016 becomes
                    // 500107862.
                    MediaDevices[i].MaxMediaSize = MediaDevices[i].MaxMediaSize / 1000;  // KBs
                }
            }
            catch (Exception e)
            {
                throw new HardwareAssetManagabilityException(e.Message, "GetMediaDevices", machineAddress, HardwareAssetFailure.GeneralError, "");
            }
        }

        #endregion MediaDevice

        #region PortableBattery

        /// <summary>
        /// Calls the service directly instead of through GetData, so a nonzero return code is not
        /// checked here. Any exception is rethrown as a GeneralError, with a fixed message when the
        /// original message contains "Not Found".
        /// </summary>
        public void GetBatteries(ref PortableBattery[] Batteries)
        {
            try
            {
                uint countReturned;
                HardwareAssetInterface.AssetDataType[] assetDataType;
                _HWAssetService.GetAssetData((uint)AssetType.AssetType_Battery, out countReturned, out assetDataType);
                Batteries = new PortableBattery[countReturned];

                int offset = 0;
                for (int i = 0; i < countReturned; i++)
                {
                    offset = 0;
                    offset += sizeof(int); // skip the length field
                    // Per record, the OEM word is at offset 4 and the packed manufacture date at
                    // 8. The design capacity, voltage and SBDS serial words sit at 12, 14 and 16,
                    // and the multiplier, chemistry and error bytes at 18, 19 and 20. Seven
                    // 65-byte strings follow, starting at 21 and ending at 411.
                    byte[] OEMData = assetDataType[i].AssetData;
                    Batteries[i] = new PortableBattery();
                    
                    Batteries[i].OEMSpecific = BitConverter.ToUInt32(OEMData, offset);
                    offset += sizeof(uint);

                    // Kept in a local only; it feeds the SBDSManufactureDate text built after all
                    // strings are read.
                    uint SBDSManufactureDate = BitConverter.ToUInt32(OEMData, offset);
                    offset += sizeof(uint);

                    Batteries[i].DesignCapacity = BitConverter.ToUInt16(OEMData, offset);
                    offset += sizeof(ushort);

                    Batteries[i].DesignVoltage = BitConverter.ToUInt16(OEMData, offset);
                    offset += sizeof(ushort);

                    Batteries[i].SBDSSerialNumber = BitConverter.ToUInt16(OEMData, offset);
                    offset += sizeof(ushort);

                    Batteries[i].DesignCapacityMultiplier = OEMData[offset];
                    offset += sizeof(byte);

                    Batteries[i].DeviceChemistryX = OEMData[offset];
                    offset += sizeof(byte);

                    Batteries[i].MaximumErrorInBatteryData = OEMData[offset];
                    offset += sizeof(byte);

                    Batteries[i].SerialNumber = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(OEMData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    Batteries[i].SBDSVersionNumber = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(OEMData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    Batteries[i].Location = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(OEMData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    Batteries[i].Manufacturer = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(OEMData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    Batteries[i].ManufactureDate = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(OEMData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    Batteries[i].DeviceName = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(OEMData, offset, CommonAssetSize.CommonByteArrayLength);
                    offset += 65;

                    Batteries[i].SBDSDeviceChemistry = ((HardwareAssetManager)amt.HardwareAsset).ConvertToString(OEMData, offset, CommonAssetSize.CommonByteArrayLength);

                    // Applied after all fields are read, so the stored capacity is the scaled
                    // value: 4400 with multiplier 10 becomes 44000, and a multiplier of 0 yields
                    // 0.
                    Batteries[i].DesignCapacity = Batteries[i].DesignCapacity * Batteries[i].DesignCapacityMultiplier;

                    // A zero date word leaves SBDSManufactureDate untouched, so it keeps whatever
                    // a new PortableBattery starts with.
                    if (SBDSManufactureDate != 0)
                    {
                        int day, month, year;
                        // Unpacks the word: bits 9 and up count years after 1980, bits 5 to 8 hold
                        // the month and bits 0 to 4 the day. Example: 101 gives day 5, month 3 and
                        // a year field of 0, that is 1980.
                        year = (int)(SBDSManufactureDate >> 9) + 1980;
                        month = (int)((SBDSManufactureDate & 0x1E0) >> 5);
                        day = (int)(SBDSManufactureDate & 0x1F);
                        // A zero day or month is raised to 1 so the parse can accept the value.
                        day = (day == 0) ? 1 : day;
                        month = (month == 0) ? 1 : month;
                        try
                        {
                            // The parse checks the date as day/month/year under the invariant
                            // culture; the stored string is always day/month/year. A month above 12,
                            // or an invalid day, leaves the field empty. An OverflowException from
                            // this parse is not caught here.
                            DateTime dt = DateTime.ParseExact(day.ToString() + "/" + month.ToString() + "/" + year.ToString(), "d/M/yyyy", CultureInfo.InvariantCulture);
                            // The stored text is unpadded, so a single-digit day or month keeps
                            // one digit; the parsed DateTime itself is discarded.
                            Batteries[i].SBDSManufactureDate = day.ToString() + "/" + month.ToString() + "/" + year.ToString();
                        }
                        catch (System.FormatException )
                        {
                            Batteries[i].SBDSManufactureDate = String.Empty;
                        }
                    }
                }
            }
             catch (Exception e)
            {
                if (e.Message.Contains("Not Found"))
                    throw new HardwareAssetManagabilityException("The information about the batteries cannot be retrieved", "GetBatteries", machineAddress, HardwareAssetFailure.GeneralError, "");
                throw new HardwareAssetManagabilityException(e.Message, "GetBatteries", machineAddress, HardwareAssetFailure.GeneralError, "");
            }
        }
        #endregion PortableBattery

        #region VproTable

        /// <summary>
        /// Nothing is read for VproTable; callers receive a new object with TableValid false and
        /// must check that flag.
        /// </summary>
        public void GetVproTable(ref VproVerificationTable VproTable)
        {
            VproTable = new VproVerificationTable();
            VproTable.TableValid = false;
        }

        #endregion VproTable

        #region AmtInfo

        /// <summary>
        /// AmtInfo is not fetched on this path; the returned object only carries DataValid false.
        /// </summary>
        public void GetAmtInfo(ref AmtInformation AmtInfo)
        {
            AmtInfo = new AmtInformation();
            AmtInfo.DataValid = false;
        }        

        #endregion AmtInfo

        #region Sensors

        public void GetSensors(ref Sensor[] Sensors)
        {
            // Returns a one-element array rather than an empty one, so callers see a single entry
            // whose DataValid is false. Fans and power supplies below follow the same pattern.
            Sensors = new Sensor[1];
            Sensors[0] = new Sensor();
            Sensors[0].DataValid = false;
        }
        #endregion

        #region Fan and PowerSupply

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


        #endregion


        #region IHardwareAssetInternal Members


        /// <summary>
        /// Accepts the arguments and does nothing, so enable and isPersistent have no effect here.
        /// </summary>
        public void SetUpdateMediaDeviceTableState(bool enable, bool isPersistent)
        {
        }
        #endregion

        #region Private API

        /// <summary>
        /// Shared by every reader except GetBatteries. A nonzero return code becomes a
        /// ManageabilityException naming the asset type. The catch below wraps that, and any other
        /// exception, a second time, so callers get "Failed to get the data" with the real cause as
        /// the inner exception.
        /// </summary>
        private void GetData(AssetType type, out uint count, out HardwareAssetInterface.AssetDataType[] assetDataType)
        {
            try
            {
                uint rc;
                rc = _HWAssetService.GetAssetData((uint)type, out count, out assetDataType);
                if(rc != 0)
                {
                    // The name is the part between the first and any second underscore of the enum
                    // name; for example, AssetType_BIOS gives "BIOS".
                    string name = type.ToString().Split('_')[1];
                    throw new ManageabilityException("Failed to get the information about the " + name);
                }
            }
            catch (Exception e)
            {
                throw new ManageabilityException("Failed to get the data", e);
            }
        }
        #endregion Private API

        #region IDisposable Members

        private bool _disposed = false;

        /// <summary>
        /// Runs once; a second call returns at the first check. With disposing false only the flag
        /// is set, and the service is left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
                return;

            if (disposing)
            {
                // The service is never null here, because the constructor creates it.
                this._HWAssetService.Dispose();
            }

            this._disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
