/*
 * Declares the plain data types that hold a host's hardware inventory, each filled in property by
 * property by whoever reads the device. Almost every member is a settable auto-property with no
 * checks, so any value can be stored. A new instance carries C# defaults until it is filled: null
 * strings, false flags and zero numbers. The nested enums give names to numeric codes and set each
 * value explicitly. Several of them start at 1, so the 0 that an unset property of those types
 * holds has no name. The validity flags on the sensor, fan, power supply and table classes default
 * to false, so an untouched object reads as "no data".
 */
using System;

namespace Intel.Manageability.HardwareAssets
{
    /// <summary>
    /// Width of the fixed string slots in the firmware's asset records. ConvertToString treats
    /// it as an inclusive bound, so a slot holds CommonByteArrayLength + 1 bytes.
    /// </summary>
    public enum CommonAssetSize
    {
        /// <summary>
        /// As an enum member, the width must be cast to int before it can size a buffer or bound a
        /// loop.
        /// </summary>
        CommonByteArrayLength = 64
    }

    /// <summary>
    /// The kinds of failure that HardwareAssetManagabilityException reports.
    /// </summary>
    public enum HardwareAssetFailure
    {
        /// <summary>
        /// GeneralError is the only member and so also the 0 default, so every failure reported
        /// through this enum is this one kind.
        /// </summary>
        GeneralError
    }

    /// <summary>
    /// One BIOS of the host: its identity and the characteristics it reports.
    /// </summary>
    public class BIOSInfo
    {
        /// <summary>
        /// The strings stay null until set, and nothing here checks or trims them. ReleaseDate is
        /// kept as text and is not parsed into a date.
        /// </summary>
        public string Vendor { get; set; }
        public string Version { get; set; }
        public string ReleaseDate { get; set; }
        /// <summary>
        /// Each characteristic below is an independent bool that defaults to false, so a new
        /// BIOSInfo reports none of them until set. Nothing in the class ties
        /// BIOS_characteristics_not_supported to the other flags.
        /// </summary>
        public bool BIOS_characteristics_not_supported { get; set; }
        public bool ISA { get; set; }
        public bool MCA { get; set; }
        public bool EISA { get; set; }
        public bool PCI { get; set; }
        public bool PC_card { get; set; }
        public bool PnP { get; set; }
        public bool APM { get; set; }
        public bool BIOS_upgradeable { get; set; }
        public bool BIOS_shadowing_allowed { get; set; }
        public bool VL_VESA { get; set; }
        public bool ESCD { get; set; }
        public bool CD_Boot { get; set; }
        public bool Selectable_boot { get; set; }
        public bool BIOS_ROM_socketed { get; set; }
        public bool Boot_from_PC_card { get; set; }
        public bool EDD_spec { get; set; }
        public bool NEC_PC_98 { get; set; }
    }

    /// <summary>
    /// The host computer system.
    /// </summary>
    public class ComputerSystem
    {
        public string Manufacturer { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Guid is a value type, so an unset UUID holds default(Guid) rather than null, and a null
        /// check cannot detect that it is missing.
        /// </summary>
        public Guid UUID { get; set; }
    }

    /// <summary>
    /// One base board (card) of the host.
    /// </summary>
    public class BaseBoard
    {
        public string Manufacturer { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public string SerialNumber { get; set; }
        public string AssetTag { get; set; }
        /// <summary>
        /// Replaceable defaults to false, so a board whose flag was never filled reads as not
        /// replaceable.
        /// </summary>
        public bool Replaceable { get; set; }
    }

    /// <summary>
    /// One processor of the host. Clock speeds are in MHz.
    /// </summary>
    public class Processor
    {
        /// <summary>
        /// The processor status; the values are the codes ProcessorStatusFromInt maps.
        /// </summary>
        public enum ProcessorStatus
        {
            /// <summary>
            /// Unknown is 0, the default, so a Processor whose Status was never set reports
            /// Unknown.
            /// </summary>
            Unknown = 0,
            Enabled = 1,
            DisabledByUser = 2,
            DisabledByBIOS = 3,
            Idle = 4,
            Other = 5
        }

        /// <summary>
        /// The processor family; the values are the first code ProcessorFamilyFromInt maps to each name.
        /// </summary>
        public enum ProcessorFamily
        {
            /// <summary>
            /// Numbering starts at 1, so a new Processor's Family is 0, a value with no member.
            /// ToString on it gives "0", and Enum.IsDefined returns false.
            /// </summary>
            Other = 1,
            Unknown = 2,
            Intel_8086 = 3,
            Intel_80286 = 4,
            Intel_386 = 5,
            Intel_486 = 6,
            Intel_8087 = 7,
            Intel_80287 = 8,
            Intel_80387 = 9,
            Intel_80487 = 10,
            Intel_Pentium_processor = 11,
            Pentium_Pro_processor = 12,
            Pentium_II_processor = 13,
            Pentium_processor_with_MMX_technology = 14,
            Intel_Celeron_processor = 15,
            Pentium_II_Xeon_processor = 16,
            Pentium_III_processor = 17,
            M1_Family = 18,
            M2_Family = 19,
            Intel_Celeron_M_processor = 20,
            Intel_Pentium_4_HT_processor = 21,
            Intel_Processor = 22,
            /// <summary>
            /// Codes are not contiguous: 23 is skipped here, and so are ranges such as 89 to 95 and
            /// 151 to 159. Casting a skipped number to ProcessorFamily still succeeds in C#, but it
            /// yields an unnamed value.
            /// </summary>
            AMD_Duron_Processor_Family = 24,
            K5_Family = 25,
            K6_Family = 26,
            K6_2 = 27,
            K6_3 = 28,
            AMD_Athlon_Processor_Family = 29,
            AMD29000_Family = 30,
            K6_2_plus = 31,
            Power_PC_Family = 32,
            Power_PC_601 = 33,
            Power_PC_603 = 34,
            Power_PC_603_plus = 35,
            Power_PC_604 = 36,
            Power_PC_620 = 37,
            Power_PC_x704 = 38,
            Power_PC_750 = 39,
            Intel_Core_Duo_processor = 40,
            Intel_Core_Duo_mobile_processor = 41,
            Intel_Core_Solo_mobile_processor = 42,
            Intel_Atom_processor = 43,
            Intel_Core_M_Processor = 44,
            Intel_Core_TM_m3_processor = 45,
            Intel_Core_TM_m5_processor = 46,
            Intel_Core_TM_m7_processor = 47,
            Alpha_Family = 48,
            Alpha_21064 = 49,
            Alpha_21066 = 50,
            Alpha_21164 = 51,
            Alpha_21164PC = 52,
            Alpha_21164a = 53,
            Alpha_21264 = 54,
            Alpha_21364 = 55,
            AMD_Turion_II_Ultra_Dual_Core_Mobile_M_Processor_Family = 56,
            AMD_Turion_II_Dual_Core_Mobile_M_Processor_Family = 57,
            AMD_Athlon_II_Dual_Core_M_Processor_Family = 58,
            AMD_Opteron_6100__Series_Processor = 59,
            AMD_Opteron_4100__Series_Processor = 60,
            AMD_Opteron_6200__Series_Processor = 61,
            AMD_Opteron_4200__Series_Processor = 62,
            AMD_FX_Series_Processor = 63,
            MIPS_Family = 64,
            MIPS_R4000 = 65,
            MIPS_R4200 = 66,
            MIPS_R4400 = 67,
            MIPS_R4600 = 68,
            MIPS_R10000 = 69,
            AMD_C_Series_Processor = 70,
            AMD_E_Series_Processor = 71,
            AMD_A_Series_Processor = 72,
            AMD_G_Series_Processor = 73,
            AMD_Z_Series_Processor = 74,
            AMD_R_Series_Processor = 75,
            AMD_Opteron_4300_Series_Processor = 76,
            AMD_Opteron_6300_Series_Processor = 77,
            AMD_Opteron_3300_Series_Processor = 78,
            AMD_FirePro_Series_Processor = 79,
            SPARC_Family = 80,
            SuperSPARC = 81,
            microSPARC_II = 82,
            microSPARC_IIep = 83,
            UltraSPARC = 84,
            UltraSPARC_II = 85,
            UltraSPARC_IIi = 86,
            UltraSPARC_III = 87,
            UltraSPARC_IIIi = 88,
            _68040_Family = 96,
            _68xxx = 97,
            _68000 = 98,
            _68010 = 99,
            _68020 = 100,
            _68030 = 101,
            AMD_Athlon_TM_X4_Quad_Core_Processor_Family = 102,
            AMD_Opteron_TM_X1000_Series_Processor = 103,
            AMD_Opteron_TM_X2000_Series_APU = 104,
            AMD_Opteron_TM_A_Series_Processor = 105,
            AMD_Opteron_TM_X3000_Series_APU = 106,
            AMD_Zen_Processor_Family = 107,
            Hobbit_Family = 112,
            Crusoe_TM5000_Family = 120,
            Crusoe_TM3000_Family = 121,
            Efficeon_TM8000_Family = 122,
            Weitek = 128,
            Itanium_processor = 130,
            AMD_Athlon_64_Processor_Family = 131,
            AMD_Opteron_Processor_Family = 132,
            AMD_Sempron_Processor_Family = 133,
            AMD_Turion_64_Mobile_Technology = 134,
            Dual_Core_AMD_Opteron_Processor_Family = 135,
            AMD_Athlon_64_X2_Dual_Core_Processor_Family = 136,
            AMD_Turion_64_X2_Mobile_Technology = 137,
            Quad_Core_AMD_Opteron_Processor_Family = 138,
            Third_Generation_AMD_Opteron_Processor_Family = 139,
            AMD_Phenom_FX_Quad_Core_Processor_Family = 140,
            AMD_Phenom_X4_Quad_Core_Processor_Family = 141,
            AMD_Phenom_X2_Dual_Core_Processor_Family = 142,
            AMD_Athlon_X2_Dual_Core_Processor_Family = 143,
            PA_RISC_Family = 144,
            PA_RISC_8500 = 145,
            PA_RISC_8000 = 146,
            PA_RISC_7300LC = 147,
            PA_RISC_7200 = 148,
            PA_RISC_7100LC = 149,
            PA_RISC_7100 = 150,
            V30_Family = 160,
            Quad_Core_Intel_Xeon_processor_3200_Series = 161,
            Dual_Core_Intel_Xeon_processor_3000_Series = 162,
            Quad_Core_Intel_Xeon_processor_5300_Series = 163,
            Dual_Core_Intel_Xeon_processor_5000_Series = 164,
            Dual_Core_Intel_Xeon_processor_5100_Series = 165,
            Dual_Core_Intel_Xeon_processor_LV = 166,
            Dual_Core_Intel_Xeon_processor_ULV = 167,
            Dual_Core_Intel_Xeon_processor_7100__Series = 168,
            Quad_Core_Intel_Xeon_processor_5400__Series = 169,
            Quad_Core_Intel_Xeon_processor = 170,
            Dual_Core_Intel_Xeon_processor_5200__Series = 171,
            Dual_Core_Intel_Xeon_processor_7200__Series = 172,
            Quad_Core_Intel_Xeon_processor_7300__Series = 173,
            Quad_Core_Intel_Xeon_processor_7400__Series = 174,
            Multi_Core_Intel_Xeon_processor_7400__Series = 175,
            Pentium_III_Xeon_processor = 176,
            Pentium_III_Processor_with_Intel_SpeedStep_Technology = 177,
            Pentium_4_Processor = 178,
            Intel_Xeon_processor = 179,
            AS400_Family = 180,
            Intel_Xeon_processor_MP = 181,
            AMD_Athlon_XP_Processor_Family = 182,
            AMD_Athlon_MP_Processor_Family = 183,
            Intel_Itanium_2_processor = 184,
            Intel_Pentium_M_processor = 185,
            Intel_Celeron_D_processor = 186,
            Intel_Pentium_D_processor = 187,
            Intel_Pentium_Processor_Extreme_Edition = 188,
            Intel_Core_Solo_Processor = 189,
            /// <summary>
            /// The number 190 has no member, so the values step from Intel_Core_Solo_Processor at
            /// 189 straight to 191.
            /// </summary>
            Intel_Core_2_Duo_Processor = 191,
            Intel_Core_2_Solo_processor = 192,
            Intel_Core_2_Extreme_processor = 193,
            Intel_Core_2_Quad_processor = 194,
            Intel_Core_2_Extreme_mobile_processor = 195,
            Intel_Core_2_Duo_mobile_processor = 196,
            Intel_Core_2_Solo_mobile_processor = 197,
            Intel_Core_i7_processor = 198,
            Dual_Core_Intel_Celeron_processor = 199,
            IBM390_Family = 200,
            G4 = 201,
            G5 = 202,
            ESA_390_G6 = 203,
            z_Architecturbase = 204,
            Intel_Core_i5_processor = 205,
            Intel_Core_i3_processor = 206,
            Intel_Core_i9_processor = 207,
            VIA_C7_M_Processor_Family = 210,
            VIA_C7_D_Processor_Family = 211,
            VIA_C7_Processor_Family = 212,
            VIA_Eden_Processor_Family = 213,
            Multi_Core_Intel_Xeon_processor = 214,
            Dual_Core_Intel_Xeon_processor_3xxx_Series = 215,
            Quad_Core_Intel_Xeon_processor_3xxx_Series = 216,
            VIA_Nano_Processor_Family = 217,
            Dual_Core_Intel_Xeon_processor_5xxx_Series = 218,
            Quad_Core_Intel_Xeon_processor_5xxx_Series = 219,
            Dual_Core_Intel_Xeon_processor_7xxx_Series = 221,
            Quad_Core_Intel_Xeon_processor_7xxx_Series = 222,
            Multi_Core_Intel_Xeon_processor_7xxx_Series = 223,
            Multi_Core_Intel_Xeon_processor_3400_Series = 224,
            AMD_Opteron_3000_Series_Processor = 228,
            AMD_Sempron_II_Processor = 229,
            Embedded_AMD_Opteron_Quad_Processor_Family = 230,
            AMD_Phenom_Triple_Processor_Family = 231,
            AMD_Turion_Ultra_Dual_Mobile_Processor_Family = 232,
            AMD_Turion_Dual_Mobile_Processor_Family = 233,
            AMD_Athlon_Dual_Processor_Family = 234,
            AMD_Sempron_SI_Processor_Family = 235,
            AMD_Phenom_II_Processor_Family = 236,
            AMD_Athlon_II_Processor_Family = 237,
            Six_Core_AMD_Opteron_Processor_Family = 238,
            AMD_Sempron_M_Processor_Family = 239,
            i860 = 250,
            i960 = 251,
            /// <summary>
            /// From here the values exceed 255, up to 775 for the last member. These codes do not
            /// fit in a byte, so the enum keeps C#'s default int base type.
            /// </summary>
            ARMv7 = 256,
            ARMv8 = 257,
            SH_3 = 260,
            SH_4 = 261,
            ARM = 280,
            StrongARM = 281,
            _6x86 = 300,
            MediaGX = 301,
            MII = 302,
            WinChip = 320,
            DSP = 350,
            Video_Processor = 500,
            /// <summary>
            /// Video_Processor is 500 and this block starts at 512, so 501 to 511 have no member.
            /// </summary>
            RISC_V_RV32 = 512,
            RISC_V_RV64 = 513,
            RISC_V_RV128 = 514,
            /// <summary>
            /// The highest block runs from 768 to 775, and the numbers 515 to 767 have no member
            /// between the RISC_V entries and this one.
            /// </summary>
            Intel_Core_3 = 768,
            Intel_Core_5 = 769,
            Intel_Core_7 = 770,
            Intel_Core_9 = 771,
            Intel_Core_Ultra_3 = 772,
            Intel_Core_Ultra_5 = 773,
            Intel_Core_Ultra_7 = 774,
            Intel_Core_Ultra_9 = 775
        }

        /// <summary>
        /// The processor socket or upgrade method; the values are the codes ProcessorUpgradeFromInt maps.
        /// </summary>
        public enum ProcessorUpgrade
        {
            /// <summary>
            /// Other is 1 and Unknown is 2. Since 0 has no member, an unset UpgradeInformation is
            /// an unnamed 0. The members run without gaps from 1 to 87.
            /// </summary>
            Other = 1,
            Unknown = 2,
            DaughterBoard = 3,
            ZIF_Socket = 4,
            Replacement_Piggyback = 5,
            None = 6,
            LIF_Socket = 7,
            Slot_1 = 8,
            Slot_2 = 9,
            Socket_370_Pin = 10,
            Slot_A = 11,
            Slot_M = 12,
            Socket_423 = 13,
            Socket_A = 14,
            Socket_478 = 15,
            Socket_754 = 16,
            Socket_940 = 17,
            Socket_939 = 18,
            Socket_mPGA604 = 19,
            Socket_LGA771 = 20,
            Socket_LGA775 = 21,
            Socket_S1 = 22,
            Socket_AM2 = 23,
            Socket_F = 24,
            Socket_LGA1366 = 25,
            Socket_G34 = 26,
            Socket_AM3 = 27,
            Socket_C32 = 28,
            Socket_LGA1156 = 29,
            Socket_LGA1567 = 30,
            Socket_PGA988A = 31,
            Socket_BGA1288 = 32,
            Socket_rPGA988B = 33,
            Socket_BGA1023 = 34,
            Socket_BGA1224 = 35,
            Socket_LGA1155 = 36,
            Socket_LGA1356 = 37,
            Socket_LGA2011 = 38,
            Socket_FS1 = 39,
            Socket_FS2 = 40,
            Socket_FM1 = 41,
            Socket_FM2 = 42,
            Socket_LGA2011_3 = 43,
            Socket_LGA1356_3 = 44,
            Socket_LGA1150 = 45,
            Socket_BGA1168 = 46,
            Socket_BGA1234 = 47,
            Socket_BGA1364 = 48,
            Socket_AM4 = 49,
            Socket_LGA1151 = 50,
            Socket_BGA1356 = 51,
            Socket_BGA1440 = 52,
            Socket_BGA1515 = 53,
            Socket_LGA3647_1 = 54,
            Socket_SP3 = 55,
            Socket_SP3r2 = 56,
            Socket_LGA2066 = 57,
            Socket_BGA1392 = 58,
            Socket_BGA1510 = 59,
            Socket_BGA1528 = 60,
            Socket_LGA4189 = 61,
            Socket_LGA1200 = 62,
            Socket_LGA4677 = 63,
            Socket_LGA1700 = 64,
            Socket_BGA1744 = 65,
            Socket_BGA1781 = 66,
            Socket_BGA1211 = 67,
            Socket_BGA2422 = 68,
            Socket_LGA1211 = 69,
            Socket_LGA2422 = 70,
            Socket_LGA5773 = 71,
            Socket_BGA5773 = 72,
            Socket_AM5 = 73,
            Socket_SP5 = 74,
            Socket_SP6 = 75,
            Socket_BGA883 = 76,
            Socket_BGA1190 = 77,
            Socket_BGA4129 = 78,
            Socket_LGA4710 = 79,
            Socket_LGA7529 = 80,
            Socket_BGA1964 = 81,
            Socket_BGA1792 = 82,
            Socket_BGA2049 = 83,
            Socket_BGA2551 = 84,
            Socket_LGA1851 = 85,
            Socket_BGA2114 = 86,
            Socket_BGA2833 = 87
        }

        /// <summary>
        /// The text fields of a Processor are null until a reader assigns them.
        /// </summary>
        public string Stepping { get; set; }
        public string Role { get; set; }
        public string PhysicalPosition { get; set; }
        public string Manufacturer { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// The clock speeds are uint values, so 0 is the unset value and cannot be told apart from
        /// a reported 0 MHz.
        /// </summary>
        public uint MaxClockSpeed { get; set; }
        public uint CurrentClockSpeed { get; set; }
        public uint ExternalBusClockSpeed { get; set; }
        /// <summary>
        /// Status, Family and UpgradeInformation hold enum values, but a number outside the members
        /// can still be stored in them as an unnamed value.
        /// </summary>
        public ProcessorStatus Status { get; set; }
        public ProcessorFamily Family { get; set; }
        public ProcessorUpgrade UpgradeInformation { get; set; }
    }

    /// <summary>
    /// One memory module of the host. Capacity is in bytes.
    /// </summary>
    public class MemoryModule
    {
        /// <summary>
        /// The module form factor; the values are the codes FormFactorEnumFromInt maps.
        /// </summary>
        public enum FormFactorEnum
        {
            /// <summary>
            /// This enum starts at 1 with no 0 member, so a new MemoryModule's FormFactor is an
            /// unnamed 0. The members run without gaps up to Die = 16.
            /// </summary>
            Other = 1,
            Unknown = 2,
            SIMM = 3,
            SIP = 4,
            CHIP = 5,
            DIP = 6,
            ZIP = 7,
            Proprietary = 8,
            DIMM = 9,
            TSOP = 10,
            RowOfChips = 11,
            RIMM = 12,
            SODIMM = 13,
            SRIMM = 14,
            FB_DIMM = 15,
            Die = 16
        }

        /// <summary>
        /// The memory type; the values are the codes MemoryTypeEnumFromInt maps.
        /// </summary>
        public enum MemoryType
        {
            /// <summary>
            /// Unlike FormFactorEnum, this enum starts at 0, so an unset Type is Unknown. The
            /// members run without gaps up to HBM3 = 36.
            /// </summary>
            Unknown = 0,
            Other = 1,
            DRAM = 2,
            Synchronous_DRAM = 3,
            Cache_DRAM = 4,
            EDO = 5,
            EDRAM = 6,
            VRAM = 7,
            SRAM = 8,
            RAM = 9,
            ROM = 10,
            FLASH = 11,
            EEPROM = 12,
            FEPROM = 13,
            EPROM = 14,
            CDRAM = 15,
            ThreeD_RAM = 16,
            SDRAM = 17,
            SGRAM = 18,
            RDRAM = 19,
            DDR = 20,
            DDR2 = 21,
            BRAM = 22,
            FB_DIMM = 23,
            DDR3 = 24,
            FBD2 = 25,
            DDR4 = 26,
            LPDDR = 27,
            LPDDR2 = 28,
            LPDDR3 = 29,
            LPDDR4 = 30,
            LOGICAL_NVM = 31,
            HBM = 32,
            HBM2 = 33,
            DDR5 = 34,
            LPDDR5 = 35,
            HBM3 = 36
        }

        /// <summary>
        /// Capacity is a ulong because byte counts pass uint's limit quickly. For example, a 16 GiB
        /// module is 17,179,869,184 bytes, while uint stops at 4,294,967,295.
        /// </summary>
        public ulong Capacity { get; set; }
        public FormFactorEnum FormFactor { get; set; }
        public MemoryType Type { get; set; }
        public uint Speed { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public string AssetTag { get; set; }
        public string PartNumber { get; set; }
        public string BankLabel { get; set; }
    }

    /// <summary>
    /// One field replaceable unit (PCI device) of the host.
    /// </summary>
    public class FieldReplaceableUnit
    {
        /// <summary>
        /// The IDs are fixed-width numbers: the ushort fields range from 0 to 65535 and the byte
        /// fields from 0 to 255. DeviceID alone is held as a string.
        /// </summary>
        public ushort VendorID { get; set; }
        public ushort SubvendorID { get; set; }
        public ushort SubsystemID { get; set; }
        public ushort DeviceLocation { get; set; }
        public string DeviceID { get; set; }
        public byte RevisionID { get; set; }
        public byte ProgIf { get; set; }
        public byte Subclass { get; set; }
        public byte ClassCode { get; set; }
    }

    /// <summary>
    /// What a media device can do.
    /// </summary>
    public class MediaDeviceCapabilities
    {
        /// <summary>
        /// All three flags default to false, so a device whose capabilities were never filled reads
        /// as neither SMART-capable, writable nor removable.
        /// </summary>
        public bool SMART_Notification { get; set; }
        public bool Writable { get; set; }
        public bool Removable_Media { get; set; }
    }

    /// <summary>
    /// One media (storage) device of the host. MaxMediaSize is in KB.
    /// </summary>
    public class MediaDevice
    {
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// As a ulong, MaxMediaSize holds sizes past uint's 4,294,967,295 KB, which is just under 4
        /// TiB.
        /// </summary>
        public ulong MaxMediaSize { get; set; }
        /// <summary>
        /// Capabilities has no setter and is created together with the object, so it is never null.
        /// Callers set its flags in place rather than assigning a new instance.
        /// </summary>
        public MediaDeviceCapabilities Capabilities { get; } = new MediaDeviceCapabilities();
    }

    /// <summary>
    /// One portable battery of the host.
    /// </summary>
    public class PortableBattery
    {
        /// <summary>
        /// The numbers are kept raw: nothing here combines DesignCapacity with
        /// DesignCapacityMultiplier or converts DesignVoltage, so each holds only the value
        /// assigned to it.
        /// </summary>
        public uint OEMSpecific { get; set; }
        public uint DesignCapacity { get; set; }
        public ushort DesignVoltage { get; set; }
        public ushort SBDSSerialNumber { get; set; }
        public byte DesignCapacityMultiplier { get; set; }
        public byte DeviceChemistryX { get; set; }
        public byte MaximumErrorInBatteryData { get; set; }
        /// <summary>
        /// Dates such as ManufactureDate and SBDSManufactureDate stay as text rather than DateTime,
        /// and nothing here parses them.
        /// </summary>
        public string SerialNumber { get; set; }
        public string SBDSVersionNumber { get; set; }
        public string Location { get; set; }
        public string Manufacturer { get; set; }
        public string ManufactureDate { get; set; }
        public string DeviceName { get; set; }
        public string SBDSDeviceChemistry { get; set; }
        public string SBDSManufactureDate { get; set; }
    }

    /// <summary>
    /// A portable battery as read by the extended battery query.
    /// </summary>
    public class PortableBatteryEx : PortableBattery
    {
    }

    /// <summary>
    /// One sensor of the host. DataValid is false when the device reports no sensor data.
    /// </summary>
    public class Sensor
    {
        /// <summary>
        /// A new Sensor has DataValid false, the no-data state, until a reader sets it to true.
        /// </summary>
        public bool DataValid { get; set; }
    }

    /// <summary>
    /// One fan of the host. DataValid is false when the device reports no fan data.
    /// </summary>
    public class Fan
    {
        /// <summary>
        /// DataValid starts as false, so a Fan that was never filled counts as having no data.
        /// </summary>
        public bool DataValid { get; set; }
    }

    /// <summary>
    /// One power supply of the host. DataValid is false when the device reports no data.
    /// </summary>
    public class PowerSupply
    {
        /// <summary>
        /// As with Sensor and Fan, a new PowerSupply reads as invalid until DataValid is set.
        /// </summary>
        public bool DataValid { get; set; }
    }

    /// <summary>
    /// The platform's vPro verification table. TableValid is false when the device has none.
    /// </summary>
    public class VproVerificationTable
    {
        /// <summary>
        /// TableValid defaults to false, so a new table object reads as absent.
        /// </summary>
        public bool TableValid { get; set; }
    }

    /// <summary>
    /// Intel AMT information from the asset tables. DataValid is false when the device has none.
    /// </summary>
    public class AmtInformation
    {
        /// <summary>
        /// DataValid defaults to false, so a new AmtInformation reports no data until it is marked
        /// valid.
        /// </summary>
        public bool DataValid { get; set; }
    }
}
