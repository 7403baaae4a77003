/*
 * Exposes a machine's hardware inventory (BIOS, boards, CPUs, memory, batteries, sensors, fans,
 * power supplies and more) by forwarding each read to one backend object, and adds helpers that
 * turn raw bytes and integer codes into strings and enum values. The constructor builds the
 * backend, a HardwareAssetWSMAN bound to the AMT instance that the base class holds, and every
 * property getter and SetUpdateMediaDeviceTableState calls through that one shared field. Each
 * getter starts with a null local, passes it by ref to the matching backend method, and returns
 * whatever the backend left in it, so nothing is cached between reads. The conversion methods do
 * not touch the backend and depend only on their arguments.
 */
using System;
using System.Text;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.HardwareAssets
{
    /// <summary>
    /// Public face of hardware inventory for one AMT instance. It keeps no data of its own beyond
    /// the backend reference, so two reads of the same property can return different objects and
    /// even different contents.
    /// </summary>
    internal class HardwareAssetManager : Intel.Manageability.Impl.BaseImpl, IHardwareAsset, IDisposable
    {
        private const string AMT_VERSION_3_2 = "3.2";
        /// <summary>
        /// The backend that every property and SetUpdateMediaDeviceTableState forwards to. It is
        /// assigned once in the constructor and never replaced, so all calls on this object share
        /// the same backend and the same AMT instance.
        /// </summary>
        private IHardwareAssetInternal hardwareAssetInternal = null;
        internal ushort oemParam;
        internal ushort bootOptions;
        internal byte specialCommand;
        internal ushort specialCommandParameters;

        /// <summary>
        /// The base constructor runs before this body, which is why this.AMTInstance is already set
        /// when the backend is created here. If the backend were built from anything other than
        /// AMTInstance, the inventory reads would no longer target the instance this manager was
        /// created for.
        /// </summary>
        internal HardwareAssetManager(Impl.AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            // Built eagerly, so a failure while creating the backend surfaces at construction time
            // rather than on the first property read.
            this.hardwareAssetInternal = new HardwareAssetWSMAN(this.AMTInstance);
        }

        /// <summary>
        /// Each read calls the backend again, so repeated reads in a loop repeat the whole query;
        /// keep the returned array if it is needed more than once.
        /// </summary>
        public BIOSInfo[] BIOSesInfo
        {
            get
            {
                // Starting from null means the getter returns null whenever the backend leaves the
                // ref argument unassigned, so callers must check for null as well as for an empty
                // array.
                BIOSInfo[] result = null;
                // Anything the backend throws passes straight through, since the getter has no try
                // block.
                this.hardwareAssetInternal.GetBIOSInfo(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Unlike most getters here this returns a single object rather than an array, and it is
        /// null if the backend supplies none.
        /// </summary>
        public ComputerSystem ComputerSystem
        {
            get
            {
                // A ref argument must be definitely assigned before the call, which is why the
                // local is set to null first.
                ComputerSystem result = null;
                this.hardwareAssetInternal.GetComputerSystem(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Forwards to GetBaseBoards; the array's length and order are whatever the backend
        /// produces.
        /// </summary>
        public BaseBoard[] BaseBoards
        {
            get
            {
                // The backend may replace this reference with a new array; the getter never reads
                // its value before returning it.
                BaseBoard[] result = null;
                this.hardwareAssetInternal.GetBaseBoards(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Forwards to GetProcessors on every read. The ProcessorStatusFromInt,
        /// ProcessorFamilyFromInt and ProcessorUpgradeFromInt methods further down convert integer
        /// codes into the Processor enums.
        /// </summary>
        public Processor[] CPUs
        {
            get
            {
                // Stays null unless GetProcessors assigns it, and that null is what the caller
                // receives.
                Processor[] result = null;
                this.hardwareAssetInternal.GetProcessors(
                    ref result);

                return result;
            }
        }

        /// <summary>
        /// Forwards to GetMemoryModules. The FormFactorEnumFromInt, MemoryTypeEnumFromInt and
        /// MemoryTypeEOIEnumFromInt methods below convert integer codes into the MemoryModule
        /// enums.
        /// </summary>
        public MemoryModule[] MemoryModules
        {
            get
            {
                // As in the other getters, the null start value is both the input required by ref
                // and the result when nothing is filled in.
                MemoryModule[] result = null;
                this.hardwareAssetInternal.GetMemoryModules(
                    ref result);

                return result;
            }
        }

        /// <summary>
        /// Forwards to GetFieldReplaceableUnits; each read is a new call and gives back a new
        /// reference.
        /// </summary>
        public FieldReplaceableUnit[] FRUs
        {
            get
            {
                // Left as null when the backend returns no units.
                FieldReplaceableUnit[] result = null;
                this.hardwareAssetInternal.GetFieldReplaceableUnits(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Contents come from GetMediaDevices. Whether the table being read is refreshed when a
        /// session starts is controlled by SetUpdateMediaDeviceTableState below.
        /// </summary>
        public MediaDevice[] MediaDevices
        {
            get
            {
                // Null unless the backend assigns an array.
                MediaDevice[] result = null;
                this.hardwareAssetInternal.GetMediaDevices(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Returns the array filled by GetBatteries. BatteriesEx below is filled by a separate
        /// backend call and returns a different element type.
        /// </summary>
        public PortableBattery[] Batteries
        {
            get
            {
                // A machine with no battery data may produce null here rather than an empty array,
                // depending on what the backend assigns.
                PortableBattery[] result = null;
                this.hardwareAssetInternal.GetBatteries(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Forwards to GetBatteriesEx, which is independent of GetBatteries, so reading both
        /// properties makes two separate backend calls.
        /// </summary>
        public PortableBatteryEx[] BatteriesEx
        {
            get
            {
                // Null until the backend assigns it.
                PortableBatteryEx[] result = null;
                this.hardwareAssetInternal.GetBatteriesEx(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Each read asks the backend again, so sensor values reflect the moment of the read and
        /// are never served from an earlier one.
        /// </summary>
        public Sensor[] Sensors
        {
            get
            {
                // Returned unchanged from the backend, or null if it assigns nothing.
                Sensor[] result = null;
                this.hardwareAssetInternal.GetSensors(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Single object rather than an array, filled by GetVproTable.
        /// </summary>
        public VproVerificationTable VproTable
        {
            get
            {
                // Null when the backend supplies no table.
                VproVerificationTable result = null;
                this.hardwareAssetInternal.GetVproTable(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Single object filled by GetAmtInfo on every read.
        /// </summary>
        public AmtInformation AmtInfo
        {
            get
            {
                // Null if the backend does not assign a value.
                AmtInformation result = null;
                this.hardwareAssetInternal.GetAmtInfo(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Forwards to GetFanInfo; each read is a new call.
        /// </summary>
        public Fan[] Fans
        {
            get
            {
                // Returned as null when the backend assigns nothing.
                Fan[] result = null;
                this.hardwareAssetInternal.GetFanInfo(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Forwards to GetPowerSupplyInfo; like every other getter here, it does no post-processing
        /// on the result.
        /// </summary>
        public PowerSupply[] PowerSupplies
        {
            get
            {
                // Null unless GetPowerSupplyInfo assigns an array.
                PowerSupply[] result = null;
                this.hardwareAssetInternal.GetPowerSupplyInfo(
                    ref result);
                return result;
            }
        }

        /// <summary>
        /// Enables/disables the updation of Media Device Table table in AMT Device everytime when IDER
        /// Session Starts. This function is used only for updating the persistent data into AMT Firmware.
        /// Disbaling the bit enables the interfaces to overwrite the persistent information. Default
        /// value of this boolean variable is false, i.e, if allowUpdate is false, then every time an IDER
        /// session starts, the entry in Media Device Table will be upated.
        /// </summary>
        /// <param name="enable">false to enable updation of Media Device Table, true to disable it</param>
        /// <param name="isPersistent">If set to true, the value is stored in the nonvolatile store.</param>
        public void SetUpdateMediaDeviceTableState(
            bool enable,
            bool isPersistent)
        {
            // Both flags pass through unchanged, with the inverted sense the summary above
            // describes: the value false for enable is what keeps the table updated. Any
            // translation or validation happens in the backend.
            this.hardwareAssetInternal.SetUpdateMediaDeviceTableState(
                enable,
                isPersistent);
        }

        /// <summary>
        /// Parses a GUID written as hex text into bytes in the same order the digit pairs appear,
        /// without reordering any group. For example "0A1B-2C3D" becomes "0A1B2C3D" and then {0x0A,
        /// 0x1B, 0x2C, 0x3D}. That differs from Guid.ToByteArray, which reverses the byte order of
        /// the first three groups. A null argument throws when Replace is called on it.
        /// </summary>
        public byte[] ConvertGUIDStringToByteArray(string guidString)
        {
            // Only hyphens are removed; braces, spaces or other separators stay in the text and
            // make the pairs they fall into fail to parse.
            string guidTemp = guidString.Replace("-", "");
            // Integer division rounds down, so an odd-length string loses its final character:
            // "ABC" yields one byte, 0xAB, and the trailing "C" is ignored.
            byte[] bytes = new byte[guidTemp.Length / 2];
            for(int i = 0; i < bytes.Length; i++)
            {
                // AllowHexSpecifier makes each two-character slice parse as hex, so "ff" gives
                // 255. The return value of TryParse is ignored, and on failure it writes 0 to its
                // out argument, so a pair such as "zz" quietly becomes a 0 byte instead of raising
                // an error.
                byte.TryParse(guidTemp.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out bytes[i]);
            }
            return bytes;
        }

        /// <summary>
        /// Reads a zero-terminated single-byte string starting at begin, taking at most end+1
        /// bytes, because the upper bound begin+end is inclusive. The enum value is cast to int and
        /// used as that count. Each byte becomes the char with the same code, so bytes above 127
        /// map to Latin-1 characters rather than being decoded as UTF-8.
        /// </summary>
        public string ConvertToString(
            byte[] data,
            int begin,
            CommonAssetSize end)
        {
            // The builder collects characters until the loop ends, and an immediate stop yields an
            // empty string, never null.
            StringBuilder builder = new StringBuilder();
            // The three conditions stop at the inclusive limit, at the end of the array, or at the
            // first zero byte. Because && short-circuits, data[i] is only read once i is known to
            // be below data.Length. Example: data {0x41,0x42,0x00,0x43}, begin 0, end 3 gives
            // "AB". A negative begin passes both bound checks and throws when data[i] is read.
            for(int i = begin; (i <= (begin + (int)end)) && (i < data.Length) && (data[i] != 0); i++)
            {
                // Convert.ToChar(byte) maps the value directly to a UTF-16 code unit: 0x41 becomes
                // 'A' and 0xE9 becomes 'é'.
                builder.Append(Convert.ToChar(data[i]));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Same algorithm as the overload above, but takes the length as a plain int. Example: data
        /// {0x41,0x42,0x43,0x44}, begin 1, end 2 lets i run from 1 to 3 and returns "BCD", three
        /// characters, which is end+1.
        /// </summary>
        public string ConvertToString(
            byte[] data, 
            int begin,
            int end)
        {
            // Returns an empty string when begin is already at or past data.Length or data[begin]
            // is zero.
            StringBuilder builder = new StringBuilder();
            // The upper limit begin+end can overflow for very large values, which makes the first
            // condition false at once and returns an empty string; a null data array throws on
            // data.Length.
            for(int i = begin; (i <= (begin + end)) && (i < data.Length) && (data[i] != 0); i++)
            {
                // One char per byte, with no code-page decoding.
                builder.Append(Convert.ToChar(data[i]));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Maps codes 0 to 5 onto Processor.ProcessorStatus. Any other value, including negatives,
        /// falls to Unknown, the same result as code 0, so a caller cannot tell an explicit Unknown
        /// from an out-of-range code.
        /// </summary>
        public Processor.ProcessorStatus ProcessorStatusFromInt(int value)
        {
            // A plain switch, so changing the numbering of the enum itself does not change which
            // input code maps to which member.
            switch (value)
            {
                case 0: return Processor.ProcessorStatus.Unknown;
                case 1: return Processor.ProcessorStatus.Enabled;
                case 2: return Processor.ProcessorStatus.DisabledByUser;
                case 3: return Processor.ProcessorStatus.DisabledByBIOS;
                case 4: return Processor.ProcessorStatus.Idle;
                case 5: return Processor.ProcessorStatus.Other;
                // Unmapped codes are treated as Unknown here, whereas the processor family and
                // upgrade methods below fall back to Other.
                default: return Processor.ProcessorStatus.Unknown;
            }
        }

        /// <summary>
        /// Maps a processor family code to Processor.ProcessorFamily. The table has gaps, for
        /// example 23, 129 and 190 have no case, and any missing code, along with 0 and negatives,
        /// returns Other, the same as code 1. Codes run above 255 (256, 280, 512, 768 to 775), so
        /// callers must pass the full value rather than truncating it to a byte, or those families
        /// become Other or the wrong member.
        /// </summary>
        public Processor.ProcessorFamily ProcessorFamilyFromInt(int value)
        {
            // Each case returns immediately, so case order does not matter; adding a family only
            // needs a new case with a code not already used, because a duplicate case label does
            // not compile.
            switch (value)
            {
                // Code 1 and every unmapped code both give Other, so the result alone does not
                // show whether the input was recognised.
                case 1: return Processor.ProcessorFamily.Other;
                // Code 2 is the only input that yields Unknown from this method.
                case 2: return Processor.ProcessorFamily.Unknown;
                case 3: return Processor.ProcessorFamily.Intel_8086;
                case 4: return Processor.ProcessorFamily.Intel_80286;
                case 5: return Processor.ProcessorFamily.Intel_386;
                case 6: return Processor.ProcessorFamily.Intel_486;
                case 7: return Processor.ProcessorFamily.Intel_8087;
                case 8: return Processor.ProcessorFamily.Intel_80287;
                case 9: return Processor.ProcessorFamily.Intel_80387;
                case 10: return Processor.ProcessorFamily.Intel_80487;
                case 11: return Processor.ProcessorFamily.Intel_Pentium_processor;
                case 12: return Processor.ProcessorFamily.Pentium_Pro_processor;
                case 13: return Processor.ProcessorFamily.Pentium_II_processor;
                case 14: return Processor.ProcessorFamily.Pentium_processor_with_MMX_technology;
                case 15: return Processor.ProcessorFamily.Intel_Celeron_processor;
                case 16: return Processor.ProcessorFamily.Pentium_II_Xeon_processor;
                case 17: return Processor.ProcessorFamily.Pentium_III_processor;
                case 18: return Processor.ProcessorFamily.M1_Family;
                case 19: return Processor.ProcessorFamily.M2_Family;
                case 20: return Processor.ProcessorFamily.Intel_Celeron_M_processor;
                case 21: return Processor.ProcessorFamily.Intel_Pentium_4_HT_processor;
                case 22: return Processor.ProcessorFamily.Intel_Processor;
                case 24: return Processor.ProcessorFamily.AMD_Duron_Processor_Family;
                case 25: return Processor.ProcessorFamily.K5_Family;
                case 26: return Processor.ProcessorFamily.K6_Family;
                case 27: return Processor.ProcessorFamily.K6_2;
                case 28: return Processor.ProcessorFamily.K6_3;
                case 29: return Processor.ProcessorFamily.AMD_Athlon_Processor_Family;
                case 30: return Processor.ProcessorFamily.AMD29000_Family;
                case 31: return Processor.ProcessorFamily.K6_2_plus;
                case 32: return Processor.ProcessorFamily.Power_PC_Family;
                case 33: return Processor.ProcessorFamily.Power_PC_601;
                case 34: return Processor.ProcessorFamily.Power_PC_603;
                case 35: return Processor.ProcessorFamily.Power_PC_603_plus;
                case 36: return Processor.ProcessorFamily.Power_PC_604;
                case 37: return Processor.ProcessorFamily.Power_PC_620;
                case 38: return Processor.ProcessorFamily.Power_PC_x704;
                case 39: return Processor.ProcessorFamily.Power_PC_750;
                case 40: return Processor.ProcessorFamily.Intel_Core_Duo_processor;
                case 41: return Processor.ProcessorFamily.Intel_Core_Duo_mobile_processor;
                case 42: return Processor.ProcessorFamily.Intel_Core_Solo_mobile_processor;
                case 43: return Processor.ProcessorFamily.Intel_Atom_processor;
                case 44: return Processor.ProcessorFamily.Intel_Core_M_Processor;
                case 45: return Processor.ProcessorFamily.Intel_Core_TM_m3_processor;
                case 46: return Processor.ProcessorFamily.Intel_Core_TM_m5_processor;
                case 47: return Processor.ProcessorFamily.Intel_Core_TM_m7_processor;
                case 48: return Processor.ProcessorFamily.Alpha_Family;
                case 49: return Processor.ProcessorFamily.Alpha_21064;
                case 50: return Processor.ProcessorFamily.Alpha_21066;
                case 51: return Processor.ProcessorFamily.Alpha_21164;
                case 52: return Processor.ProcessorFamily.Alpha_21164PC;
                case 53: return Processor.ProcessorFamily.Alpha_21164a;
                case 54: return Processor.ProcessorFamily.Alpha_21264;
                case 55: return Processor.ProcessorFamily.Alpha_21364;
                case 56: return Processor.ProcessorFamily.AMD_Turion_II_Ultra_Dual_Core_Mobile_M_Processor_Family;
                case 57: return Processor.ProcessorFamily.AMD_Turion_II_Dual_Core_Mobile_M_Processor_Family;
                case 58: return Processor.ProcessorFamily.AMD_Athlon_II_Dual_Core_M_Processor_Family;
                case 59: return Processor.ProcessorFamily.AMD_Opteron_6100__Series_Processor;
                case 60: return Processor.ProcessorFamily.AMD_Opteron_4100__Series_Processor;
                case 61: return Processor.ProcessorFamily.AMD_Opteron_6200__Series_Processor;
                case 62: return Processor.ProcessorFamily.AMD_Opteron_4200__Series_Processor;
                case 63: return Processor.ProcessorFamily.AMD_FX_Series_Processor;
                case 64: return Processor.ProcessorFamily.MIPS_Family;
                case 65: return Processor.ProcessorFamily.MIPS_R4000;
                case 66: return Processor.ProcessorFamily.MIPS_R4200;
                case 67: return Processor.ProcessorFamily.MIPS_R4400;
                case 68: return Processor.ProcessorFamily.MIPS_R4600;
                case 69: return Processor.ProcessorFamily.MIPS_R10000;
                case 70: return Processor.ProcessorFamily.AMD_C_Series_Processor;
                case 71: return Processor.ProcessorFamily.AMD_E_Series_Processor;
                case 72: return Processor.ProcessorFamily.AMD_A_Series_Processor;
                case 73: return Processor.ProcessorFamily.AMD_G_Series_Processor;
                case 74: return Processor.ProcessorFamily.AMD_Z_Series_Processor;
                case 75: return Processor.ProcessorFamily.AMD_R_Series_Processor;
                case 76: return Processor.ProcessorFamily.AMD_Opteron_4300_Series_Processor;
                case 77: return Processor.ProcessorFamily.AMD_Opteron_6300_Series_Processor;
                case 78: return Processor.ProcessorFamily.AMD_Opteron_3300_Series_Processor;
                case 79: return Processor.ProcessorFamily.AMD_FirePro_Series_Processor;
                case 80: return Processor.ProcessorFamily.SPARC_Family;
                case 81: return Processor.ProcessorFamily.SuperSPARC;
                case 82: return Processor.ProcessorFamily.microSPARC_II;
                case 83: return Processor.ProcessorFamily.microSPARC_IIep;
                case 84: return Processor.ProcessorFamily.UltraSPARC;
                case 85: return Processor.ProcessorFamily.UltraSPARC_II;
                case 86: return Processor.ProcessorFamily.UltraSPARC_IIi;
                case 87: return Processor.ProcessorFamily.UltraSPARC_III;
                case 88: return Processor.ProcessorFamily.UltraSPARC_IIIi;
                case 96: return Processor.ProcessorFamily._68040_Family;
                case 97: return Processor.ProcessorFamily._68xxx;
                case 98: return Processor.ProcessorFamily._68000;
                case 99: return Processor.ProcessorFamily._68010;
                case 100: return Processor.ProcessorFamily._68020;
                case 101: return Processor.ProcessorFamily._68030;
                case 102: return Processor.ProcessorFamily.AMD_Athlon_TM_X4_Quad_Core_Processor_Family;
                case 103: return Processor.ProcessorFamily.AMD_Opteron_TM_X1000_Series_Processor;
                case 104: return Processor.ProcessorFamily.AMD_Opteron_TM_X2000_Series_APU;
                case 105: return Processor.ProcessorFamily.AMD_Opteron_TM_A_Series_Processor;
                case 106: return Processor.ProcessorFamily.AMD_Opteron_TM_X3000_Series_APU;
                case 107: return Processor.ProcessorFamily.AMD_Zen_Processor_Family;
                case 112: return Processor.ProcessorFamily.Hobbit_Family;
                case 120: return Processor.ProcessorFamily.Crusoe_TM5000_Family;
                case 121: return Processor.ProcessorFamily.Crusoe_TM3000_Family;
                case 122: return Processor.ProcessorFamily.Efficeon_TM8000_Family;
                case 128: return Processor.ProcessorFamily.Weitek;
                case 130: return Processor.ProcessorFamily.Itanium_processor;
                case 131: return Processor.ProcessorFamily.AMD_Athlon_64_Processor_Family;
                case 132: return Processor.ProcessorFamily.AMD_Opteron_Processor_Family;
                case 133: return Processor.ProcessorFamily.AMD_Sempron_Processor_Family;
                case 134: return Processor.ProcessorFamily.AMD_Turion_64_Mobile_Technology;
                case 135: return Processor.ProcessorFamily.Dual_Core_AMD_Opteron_Processor_Family;
                case 136: return Processor.ProcessorFamily.AMD_Athlon_64_X2_Dual_Core_Processor_Family;
                case 137: return Processor.ProcessorFamily.AMD_Turion_64_X2_Mobile_Technology;
                case 138: return Processor.ProcessorFamily.Quad_Core_AMD_Opteron_Processor_Family;
                case 139: return Processor.ProcessorFamily.Third_Generation_AMD_Opteron_Processor_Family;
                case 140: return Processor.ProcessorFamily.AMD_Phenom_FX_Quad_Core_Processor_Family;
                case 141: return Processor.ProcessorFamily.AMD_Phenom_X4_Quad_Core_Processor_Family;
                case 142: return Processor.ProcessorFamily.AMD_Phenom_X2_Dual_Core_Processor_Family;
                case 143: return Processor.ProcessorFamily.AMD_Athlon_X2_Dual_Core_Processor_Family;
                case 144: return Processor.ProcessorFamily.PA_RISC_Family;
                case 145: return Processor.ProcessorFamily.PA_RISC_8500;
                case 146: return Processor.ProcessorFamily.PA_RISC_8000;
                case 147: return Processor.ProcessorFamily.PA_RISC_7300LC;
                case 148: return Processor.ProcessorFamily.PA_RISC_7200;
                case 149: return Processor.ProcessorFamily.PA_RISC_7100LC;
                case 150: return Processor.ProcessorFamily.PA_RISC_7100;
                case 160: return Processor.ProcessorFamily.V30_Family;
                case 161: return Processor.ProcessorFamily.Quad_Core_Intel_Xeon_processor_3200_Series;
                case 162: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_3000_Series;
                case 163: return Processor.ProcessorFamily.Quad_Core_Intel_Xeon_processor_5300_Series;
                case 164: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_5000_Series;
                case 165: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_5100_Series;
                case 166: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_LV;
                case 167: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_ULV;
                case 168: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_7100__Series;
                case 169: return Processor.ProcessorFamily.Quad_Core_Intel_Xeon_processor_5400__Series;
                case 170: return Processor.ProcessorFamily.Quad_Core_Intel_Xeon_processor;
                case 171: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_5200__Series;
                case 172: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_7200__Series;
                case 173: return Processor.ProcessorFamily.Quad_Core_Intel_Xeon_processor_7300__Series;
                case 174: return Processor.ProcessorFamily.Quad_Core_Intel_Xeon_processor_7400__Series;
                case 175: return Processor.ProcessorFamily.Multi_Core_Intel_Xeon_processor_7400__Series;
                case 176: return Processor.ProcessorFamily.Pentium_III_Xeon_processor;
                case 177: return Processor.ProcessorFamily.Pentium_III_Processor_with_Intel_SpeedStep_Technology;
                case 178: return Processor.ProcessorFamily.Pentium_4_Processor;
                case 179: return Processor.ProcessorFamily.Intel_Xeon_processor;
                case 180: return Processor.ProcessorFamily.AS400_Family;
                case 181: return Processor.ProcessorFamily.Intel_Xeon_processor_MP;
                case 182: return Processor.ProcessorFamily.AMD_Athlon_XP_Processor_Family;
                case 183: return Processor.ProcessorFamily.AMD_Athlon_MP_Processor_Family;
                case 184: return Processor.ProcessorFamily.Intel_Itanium_2_processor;
                case 185: return Processor.ProcessorFamily.Intel_Pentium_M_processor;
                case 186: return Processor.ProcessorFamily.Intel_Celeron_D_processor;
                case 187: return Processor.ProcessorFamily.Intel_Pentium_D_processor;
                case 188: return Processor.ProcessorFamily.Intel_Pentium_Processor_Extreme_Edition;
                case 189: return Processor.ProcessorFamily.Intel_Core_Solo_Processor;
                case 191: return Processor.ProcessorFamily.Intel_Core_2_Duo_Processor;
                case 192: return Processor.ProcessorFamily.Intel_Core_2_Solo_processor;
                case 193: return Processor.ProcessorFamily.Intel_Core_2_Extreme_processor;
                case 194: return Processor.ProcessorFamily.Intel_Core_2_Quad_processor;
                case 195: return Processor.ProcessorFamily.Intel_Core_2_Extreme_mobile_processor;
                case 196: return Processor.ProcessorFamily.Intel_Core_2_Duo_mobile_processor;
                case 197: return Processor.ProcessorFamily.Intel_Core_2_Solo_mobile_processor;
                case 198: return Processor.ProcessorFamily.Intel_Core_i7_processor;
                case 199: return Processor.ProcessorFamily.Dual_Core_Intel_Celeron_processor;
                case 200: return Processor.ProcessorFamily.IBM390_Family;
                case 201: return Processor.ProcessorFamily.G4;
                case 202: return Processor.ProcessorFamily.G5;                  
                case 203: return Processor.ProcessorFamily.ESA_390_G6;
                case 204: return Processor.ProcessorFamily.z_Architecturbase;
                case 205: return Processor.ProcessorFamily.Intel_Core_i5_processor;
                case 206: return Processor.ProcessorFamily.Intel_Core_i3_processor;
                case 207: return Processor.ProcessorFamily.Intel_Core_i9_processor;
                case 210: return Processor.ProcessorFamily.VIA_C7_M_Processor_Family;
                case 211: return Processor.ProcessorFamily.VIA_C7_D_Processor_Family;
                case 212: return Processor.ProcessorFamily.VIA_C7_Processor_Family;
                case 213: return Processor.ProcessorFamily.VIA_Eden_Processor_Family;
                case 214: return Processor.ProcessorFamily.Multi_Core_Intel_Xeon_processor;
                case 215: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_3xxx_Series;
                case 216: return Processor.ProcessorFamily.Quad_Core_Intel_Xeon_processor_3xxx_Series;
                case 217: return Processor.ProcessorFamily.VIA_Nano_Processor_Family;
                case 218: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_5xxx_Series;
                case 219: return Processor.ProcessorFamily.Quad_Core_Intel_Xeon_processor_5xxx_Series;
                case 221: return Processor.ProcessorFamily.Dual_Core_Intel_Xeon_processor_7xxx_Series;
                case 222: return Processor.ProcessorFamily.Quad_Core_Intel_Xeon_processor_7xxx_Series;
                case 223: return Processor.ProcessorFamily.Multi_Core_Intel_Xeon_processor_7xxx_Series;
                case 224: return Processor.ProcessorFamily.Multi_Core_Intel_Xeon_processor_3400_Series;
                case 228: return Processor.ProcessorFamily.AMD_Opteron_3000_Series_Processor;
                case 229: return Processor.ProcessorFamily.AMD_Sempron_II_Processor;
                case 230: return Processor.ProcessorFamily.Embedded_AMD_Opteron_Quad_Processor_Family;
                case 231: return Processor.ProcessorFamily.AMD_Phenom_Triple_Processor_Family;
                case 232: return Processor.ProcessorFamily.AMD_Turion_Ultra_Dual_Mobile_Processor_Family;
                case 233: return Processor.ProcessorFamily.AMD_Turion_Dual_Mobile_Processor_Family;
                case 234: return Processor.ProcessorFamily.AMD_Athlon_Dual_Processor_Family;
                case 235: return Processor.ProcessorFamily.AMD_Sempron_SI_Processor_Family;
                case 236: return Processor.ProcessorFamily.AMD_Phenom_II_Processor_Family;
                case 237: return Processor.ProcessorFamily.AMD_Athlon_II_Processor_Family;
                case 238: return Processor.ProcessorFamily.Six_Core_AMD_Opteron_Processor_Family;
                case 239: return Processor.ProcessorFamily.AMD_Sempron_M_Processor_Family;
                case 250: return Processor.ProcessorFamily.i860;
                case 251: return Processor.ProcessorFamily.i960;
                case 256: return Processor.ProcessorFamily.ARMv7;
                case 257: return Processor.ProcessorFamily.ARMv8;
                case 260: return Processor.ProcessorFamily.SH_3;
                case 261: return Processor.ProcessorFamily.SH_4;
                case 280: return Processor.ProcessorFamily.ARM;
                case 281: return Processor.ProcessorFamily.StrongARM;
                case 300: return Processor.ProcessorFamily._6x86;
                case 301: return Processor.ProcessorFamily.MediaGX;
                case 302: return Processor.ProcessorFamily.MII;
                case 320: return Processor.ProcessorFamily.WinChip;
                case 350: return Processor.ProcessorFamily.DSP;
                case 500: return Processor.ProcessorFamily.Video_Processor;
                case 512: return Processor.ProcessorFamily.RISC_V_RV32;
                case 513: return Processor.ProcessorFamily.RISC_V_RV64;
                case 514: return Processor.ProcessorFamily.RISC_V_RV128;
                case 768: return Processor.ProcessorFamily.Intel_Core_3;
                case 769: return Processor.ProcessorFamily.Intel_Core_5;
                case 770: return Processor.ProcessorFamily.Intel_Core_7;
                case 771: return Processor.ProcessorFamily.Intel_Core_9;
                case 772: return Processor.ProcessorFamily.Intel_Core_Ultra_3;
                case 773: return Processor.ProcessorFamily.Intel_Core_Ultra_5;
                case 774: return Processor.ProcessorFamily.Intel_Core_Ultra_7;
                case 775: return Processor.ProcessorFamily.Intel_Core_Ultra_9;
                // Fallback for every code not listed above.
                default: return Processor.ProcessorFamily.Other;
            }
        }

        /// <summary>
        /// Maps socket or upgrade codes 1 through 87, a contiguous range, onto
        /// Processor.ProcessorUpgrade. Zero, negatives and anything from 88 upward return Other,
        /// the same as code 1; only code 2 yields Unknown.
        /// </summary>
        public Processor.ProcessorUpgrade ProcessorUpgradeFromInt(int value)
        {
            // Adding a newer code means adding a case; until then it is reported as Other without
            // any error.
            switch (value)
            {
                case 1: return Processor.ProcessorUpgrade.Other;
                case 2: return Processor.ProcessorUpgrade.Unknown;
                case 3: return Processor.ProcessorUpgrade.DaughterBoard;
                case 4: return Processor.ProcessorUpgrade.ZIF_Socket;
                case 5: return Processor.ProcessorUpgrade.Replacement_Piggyback;
                case 6: return Processor.ProcessorUpgrade.None;
                case 7: return Processor.ProcessorUpgrade.LIF_Socket;
                case 8: return Processor.ProcessorUpgrade.Slot_1;
                case 9: return Processor.ProcessorUpgrade.Slot_2;
                case 10: return Processor.ProcessorUpgrade.Socket_370_Pin;
                case 11: return Processor.ProcessorUpgrade.Slot_A;
                case 12: return Processor.ProcessorUpgrade.Slot_M;
                case 13: return Processor.ProcessorUpgrade.Socket_423;
                case 14: return Processor.ProcessorUpgrade.Socket_A;
                case 15: return Processor.ProcessorUpgrade.Socket_478;
                case 16: return Processor.ProcessorUpgrade.Socket_754;
                case 17: return Processor.ProcessorUpgrade.Socket_940;
                case 18: return Processor.ProcessorUpgrade.Socket_939;
                case 19: return Processor.ProcessorUpgrade.Socket_mPGA604;
                case 20: return Processor.ProcessorUpgrade.Socket_LGA771;
                case 21: return Processor.ProcessorUpgrade.Socket_LGA775;
                case 22: return Processor.ProcessorUpgrade.Socket_S1;
                case 23: return Processor.ProcessorUpgrade.Socket_AM2;
                case 24: return Processor.ProcessorUpgrade.Socket_F;
                case 25: return Processor.ProcessorUpgrade.Socket_LGA1366;
                case 26: return Processor.ProcessorUpgrade.Socket_G34;
                case 27: return Processor.ProcessorUpgrade.Socket_AM3;
                case 28: return Processor.ProcessorUpgrade.Socket_C32;
                case 29: return Processor.ProcessorUpgrade.Socket_LGA1156;
                case 30: return Processor.ProcessorUpgrade.Socket_LGA1567;
                case 31: return Processor.ProcessorUpgrade.Socket_PGA988A;
                case 32: return Processor.ProcessorUpgrade.Socket_BGA1288;
                case 33: return Processor.ProcessorUpgrade.Socket_rPGA988B;
                case 34: return Processor.ProcessorUpgrade.Socket_BGA1023;
                case 35: return Processor.ProcessorUpgrade.Socket_BGA1224;
                case 36: return Processor.ProcessorUpgrade.Socket_LGA1155;
                case 37: return Processor.ProcessorUpgrade.Socket_LGA1356;
                case 38: return Processor.ProcessorUpgrade.Socket_LGA2011;
                case 39: return Processor.ProcessorUpgrade.Socket_FS1;
                case 40: return Processor.ProcessorUpgrade.Socket_FS2;
                case 41: return Processor.ProcessorUpgrade.Socket_FM1;
                case 42: return Processor.ProcessorUpgrade.Socket_FM2;
                case 43: return Processor.ProcessorUpgrade.Socket_LGA2011_3;
                case 44: return Processor.ProcessorUpgrade.Socket_LGA1356_3;
                case 45: return Processor.ProcessorUpgrade.Socket_LGA1150;
                case 46: return Processor.ProcessorUpgrade.Socket_BGA1168;
                case 47: return Processor.ProcessorUpgrade.Socket_BGA1234;
                case 48: return Processor.ProcessorUpgrade.Socket_BGA1364;
                case 49: return Processor.ProcessorUpgrade.Socket_AM4;
                case 50: return Processor.ProcessorUpgrade.Socket_LGA1151;
                case 51: return Processor.ProcessorUpgrade.Socket_BGA1356;
                case 52: return Processor.ProcessorUpgrade.Socket_BGA1440;
                case 53: return Processor.ProcessorUpgrade.Socket_BGA1515;
                case 54: return Processor.ProcessorUpgrade.Socket_LGA3647_1;
                case 55: return Processor.ProcessorUpgrade.Socket_SP3;
                case 56: return Processor.ProcessorUpgrade.Socket_SP3r2;
                case 57: return Processor.ProcessorUpgrade.Socket_LGA2066;
                case 58: return Processor.ProcessorUpgrade.Socket_BGA1392;
                case 59: return Processor.ProcessorUpgrade.Socket_BGA1510;
                case 60: return Processor.ProcessorUpgrade.Socket_BGA1528;
                case 61: return Processor.ProcessorUpgrade.Socket_LGA4189;
                case 62: return Processor.ProcessorUpgrade.Socket_LGA1200;
                case 63: return Processor.ProcessorUpgrade.Socket_LGA4677;
                case 64: return Processor.ProcessorUpgrade.Socket_LGA1700;
                case 65: return Processor.ProcessorUpgrade.Socket_BGA1744;
                case 66: return Processor.ProcessorUpgrade.Socket_BGA1781;
                case 67: return Processor.ProcessorUpgrade.Socket_BGA1211;
                case 68: return Processor.ProcessorUpgrade.Socket_BGA2422;
                case 69: return Processor.ProcessorUpgrade.Socket_LGA1211;
                case 70: return Processor.ProcessorUpgrade.Socket_LGA2422;
                case 71: return Processor.ProcessorUpgrade.Socket_LGA5773;
                case 72: return Processor.ProcessorUpgrade.Socket_BGA5773;
                case 73: return Processor.ProcessorUpgrade.Socket_AM5;
                case 74: return Processor.ProcessorUpgrade.Socket_SP5;
                case 75: return Processor.ProcessorUpgrade.Socket_SP6;
                case 76: return Processor.ProcessorUpgrade.Socket_BGA883;
                case 77: return Processor.ProcessorUpgrade.Socket_BGA1190;
                case 78: return Processor.ProcessorUpgrade.Socket_BGA4129;
                case 79: return Processor.ProcessorUpgrade.Socket_LGA4710;
                case 80: return Processor.ProcessorUpgrade.Socket_LGA7529;
                case 81: return Processor.ProcessorUpgrade.Socket_BGA1964;
                case 82: return Processor.ProcessorUpgrade.Socket_BGA1792;
                case 83: return Processor.ProcessorUpgrade.Socket_BGA2049;
                case 84: return Processor.ProcessorUpgrade.Socket_BGA2551;
                case 85: return Processor.ProcessorUpgrade.Socket_LGA1851;
                case 86: return Processor.ProcessorUpgrade.Socket_BGA2114;
                case 87: return Processor.ProcessorUpgrade.Socket_BGA2833;
                // Out-of-range codes are reported as Other, matching this method's own code 1.
                default: return Processor.ProcessorUpgrade.Other;
            }
        }

        /// <summary>
        /// Maps memory form factor codes 1 to 16 onto MemoryModule.FormFactorEnum. The fallback
        /// here is Unknown rather than Other, so code 0 or 17 gives the same result as code 2.
        /// </summary>
        public MemoryModule.FormFactorEnum FormFactorEnumFromInt(int value)
        {
            // Each code returns directly and there is no lookup table to keep in step with the
            // enum.
            switch (value)
            {
                case 1: return MemoryModule.FormFactorEnum.Other;
                case 2: return MemoryModule.FormFactorEnum.Unknown;
                case 3: return MemoryModule.FormFactorEnum.SIMM;
                case 4: return MemoryModule.FormFactorEnum.SIP;
                case 5: return MemoryModule.FormFactorEnum.CHIP;
                case 6: return MemoryModule.FormFactorEnum.DIP;
                case 7: return MemoryModule.FormFactorEnum.ZIP;
                case 8: return MemoryModule.FormFactorEnum.Proprietary;
                case 9: return MemoryModule.FormFactorEnum.DIMM;
                case 10: return MemoryModule.FormFactorEnum.TSOP;
                case 11: return MemoryModule.FormFactorEnum.RowOfChips;
                case 12: return MemoryModule.FormFactorEnum.RIMM;
                case 13: return MemoryModule.FormFactorEnum.SODIMM;
                case 14: return MemoryModule.FormFactorEnum.SRIMM;
                case 15: return MemoryModule.FormFactorEnum.FB_DIMM;
                case 16: return MemoryModule.FormFactorEnum.Die;
                // Differs from the processor family and upgrade methods, which fall back to Other.
                default: return MemoryModule.FormFactorEnum.Unknown;
            }
        }

        /// <summary>
        /// Maps memory type codes 0 to 36 onto MemoryModule.MemoryType, where 0 is Unknown and 1 is
        /// Other. Anything outside 0 to 36 also becomes Unknown. For example 24 gives DDR3 and 34
        /// gives DDR5.
        /// </summary>
        public MemoryModule.MemoryType MemoryTypeEnumFromInt(int value)
        {
            // This table and MemoryTypeEOIEnumFromInt use different numbering for the low codes,
            // so the caller must pick the method that matches where the number came from.
            switch (value)
            {
                case 0: return MemoryModule.MemoryType.Unknown;
                case 1: return MemoryModule.MemoryType.Other;
                case 2: return MemoryModule.MemoryType.DRAM;
                case 3: return MemoryModule.MemoryType.Synchronous_DRAM;
                case 4: return MemoryModule.MemoryType.Cache_DRAM;
                case 5: return MemoryModule.MemoryType.EDO;
                case 6: return MemoryModule.MemoryType.EDRAM;
                case 7: return MemoryModule.MemoryType.VRAM;
                case 8: return MemoryModule.MemoryType.SRAM;
                case 9: return MemoryModule.MemoryType.RAM;
                case 10: return MemoryModule.MemoryType.ROM;
                case 11: return MemoryModule.MemoryType.FLASH;
                case 12: return MemoryModule.MemoryType.EEPROM;
                case 13: return MemoryModule.MemoryType.FEPROM;
                case 14: return MemoryModule.MemoryType.EPROM;
                case 15: return MemoryModule.MemoryType.CDRAM;
                case 16: return MemoryModule.MemoryType.ThreeD_RAM;
                case 17: return MemoryModule.MemoryType.SDRAM;
                case 18: return MemoryModule.MemoryType.SGRAM;
                case 19: return MemoryModule.MemoryType.RDRAM;
                case 20: return MemoryModule.MemoryType.DDR;
                case 21: return MemoryModule.MemoryType.DDR2;
                case 22: return MemoryModule.MemoryType.BRAM;
                case 23: return MemoryModule.MemoryType.FB_DIMM;
                case 24: return MemoryModule.MemoryType.DDR3;
                case 25: return MemoryModule.MemoryType.FBD2;
                case 26: return MemoryModule.MemoryType.DDR4;
                case 27: return MemoryModule.MemoryType.LPDDR;
                case 28: return MemoryModule.MemoryType.LPDDR2;
                case 29: return MemoryModule.MemoryType.LPDDR3;
                case 30: return MemoryModule.MemoryType.LPDDR4;
                case 31: return MemoryModule.MemoryType.LOGICAL_NVM;
                case 32: return MemoryModule.MemoryType.HBM;
                case 33: return MemoryModule.MemoryType.HBM2;
                case 34: return MemoryModule.MemoryType.DDR5;
                case 35: return MemoryModule.MemoryType.LPDDR5;
                case 36: return MemoryModule.MemoryType.HBM3;
                // Out-of-range input gives the same value as code 0.
                default: return MemoryModule.MemoryType.Unknown;
            }
        }

        /// <summary>
        /// A second numbering for the same MemoryModule.MemoryType enum: 1 is Other, 2 is Unknown,
        /// and 3 to 19 are shifted compared with MemoryTypeEnumFromInt. For example 3 gives DRAM
        /// here but Synchronous_DRAM there, and 19 gives DDR2 here but RDRAM there. From 24 to 36
        /// both methods agree (24 is DDR3 in each).
        /// </summary>
        public MemoryModule.MemoryType MemoryTypeEOIEnumFromInt(int value)
        {
            // Codes 20 to 23 have no case and fall to Other. As a result this method never yields
            // Synchronous_DRAM, Cache_DRAM, EDO, BRAM or FB_DIMM.
            switch (value)
            {
                case 1: return MemoryModule.MemoryType.Other;
                case 2: return MemoryModule.MemoryType.Unknown;
                case 3: return MemoryModule.MemoryType.DRAM;
                case 4: return MemoryModule.MemoryType.EDRAM;
                case 5: return MemoryModule.MemoryType.VRAM;
                case 6: return MemoryModule.MemoryType.SRAM;
                case 7: return MemoryModule.MemoryType.RAM;
                case 8: return MemoryModule.MemoryType.ROM;
                case 9: return MemoryModule.MemoryType.FLASH;
                case 10: return MemoryModule.MemoryType.EEPROM;
                case 11: return MemoryModule.MemoryType.FEPROM;
                case 12: return MemoryModule.MemoryType.EPROM;
                case 13: return MemoryModule.MemoryType.CDRAM;
                case 14: return MemoryModule.MemoryType.ThreeD_RAM;
                case 15: return MemoryModule.MemoryType.SDRAM;
                case 16: return MemoryModule.MemoryType.SGRAM;
                case 17: return MemoryModule.MemoryType.RDRAM;
                case 18: return MemoryModule.MemoryType.DDR;
                case 19: return MemoryModule.MemoryType.DDR2;
                case 24: return MemoryModule.MemoryType.DDR3;
                case 25: return MemoryModule.MemoryType.FBD2;
                case 26: return MemoryModule.MemoryType.DDR4;
                case 27: return MemoryModule.MemoryType.LPDDR;
                case 28: return MemoryModule.MemoryType.LPDDR2;
                case 29: return MemoryModule.MemoryType.LPDDR3;
                case 30: return MemoryModule.MemoryType.LPDDR4;
                case 31: return MemoryModule.MemoryType.LOGICAL_NVM;
                case 32: return MemoryModule.MemoryType.HBM;
                case 33: return MemoryModule.MemoryType.HBM2;
                case 34: return MemoryModule.MemoryType.DDR5;
                case 35: return MemoryModule.MemoryType.LPDDR5;
                case 36: return MemoryModule.MemoryType.HBM3;
                // Unlike MemoryTypeEnumFromInt, unmapped codes here become Other, so 0 gives Other
                // in this method but Unknown in the other one.
                default: return MemoryModule.MemoryType.Other;
            }
        }

        #region IDisposable
        /// <summary>
        /// To detect redundant dispose call
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Internal dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Release all resources. This object cannot be reused after calling dispose.
        /// </summary>
        public void Dispose()
        {
            // Routes cleanup through the virtual overload with true, so a subclass that overrides
            // Dispose(bool) can release its own resources there. The call that follows then tells
            // the runtime not to run a finalizer for this object.
            Dispose(true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
