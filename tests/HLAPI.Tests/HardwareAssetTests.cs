/*
 * Reads the hardware inventory from the fixture's device and checks how raw CIM values become
 * typed fields: strings, dates, GUID byte order, processor and memory codes through their lookup
 * tables, PCI locations, battery data, and tables the device flags as not valid. WithRaw edits one
 * property on the instances of a class, index by index in model order, and restores them in a
 * finally, so codes can be swapped without affecting other tests. The last test removes a package
 * association so the computer-system query fails, and puts it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Manageability;
using Intel.Manageability.HardwareAssets;
using Xunit;

namespace HLAPI.Tests
{
    public class HardwareAssetTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public HardwareAssetTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        private List<AmtDevice.Instance> Instances(string cls)
        {
            // Materialized to a list so the indices WithRaw writes through stay fixed; its order
            // is the model's, which the per-CPU and per-module assertions follow.
            return fixture.Device.Model.OfClass(cls).ToList();
        }

        /// <summary>Sets a raw property on each instance of the class (in order), runs the check, then puts the old values back.</summary>
        private void WithRaw(string cls, string name, string[] values, Action check)
        {
            List<AmtDevice.Instance> instances = Instances(cls);
            // Old values are saved for every instance, before anything is written.
            string[] old = instances.Select(i => i[name]).ToArray();
            try
            {
                // Each value goes to the instance at the same index, so values must not outnumber
                // the instances.
                for (int i = 0; i < values.Length; i++)
                {
                    instances[i][name] = values[i];
                }
                check();
            }
            finally
            {
                // Restored in the finally so a failed check cannot leave edited codes for later
                // tests.
                for (int i = 0; i < values.Length; i++)
                {
                    instances[i][name] = old[i];
                }
            }
        }

        [Fact]
        public void TheInventoryIsReadAndDecoded()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IHardwareAsset hw = amt.HardwareAsset;

                BIOSInfo bios = Assert.Single(hw.BIOSesInfo);
                // The release date comes back as ISO 8601 text in UTC, not as a DateTime.
                Assert.Equal(new[] { "Example Firmware Inc.", "M2.40", "2025-03-14T00:00:00Z" }, new[] { bios.Vendor, bios.Version, bios.ReleaseDate });

                // PlatformGUID 00112233445566778899AABBCCDDEEFF: its bytes in text order, as Guid(byte[]) reads them.
                ComputerSystem system = hw.ComputerSystem;
                Assert.Equal(new[] { "Example Systems", "Workstation 7000", "1.0", "WS7K-00123" }, new[] { system.Manufacturer, system.Product, system.Version, system.SerialNumber });
                // So 00 11 22 33 reads back as 33221100, 44 55 as 5544 and 66 77 as 7766, while
                // the last eight bytes stay in order.
                Assert.Equal(new Guid("33221100-5544-7766-8899-aabbccddeeff"), system.UUID);

                BaseBoard board = Assert.Single(hw.BaseBoards);
                Assert.Equal(new[] { "Example Boards", "X7-DUAL", "2.1", "BRD-998877", "MB-4471" }, new[] { board.Manufacturer, board.Product, board.Version, board.SerialNumber, board.AssetTag });
                Assert.True(board.Replaceable);

                Processor[] cpus = hw.CPUs;
                Assert.Equal(new[] { "CPU 0", "CPU 1" }, cpus.Select(c => c.PhysicalPosition).ToArray());
                // Each CPU's status is decoded from its own code, so the two differ.
                Assert.Equal(new[] { Processor.ProcessorStatus.Enabled, Processor.ProcessorStatus.Idle }, cpus.Select(c => c.Status).ToArray());
                Assert.Equal(new uint[] { 3600, 800 }, cpus.Select(c => c.CurrentClockSpeed).ToArray());
                Processor cpu = cpus[0];
                Assert.Equal(new[] { "2", "Central Processor", "Intel(R) Corporation", "Intel(R) Core(TM) i7-14700 CPU @ 2.10GHz" }, new[] { cpu.Stepping, cpu.Role, cpu.Manufacturer, cpu.Version });
                Assert.Equal(new uint[] { 4900, 100 }, new[] { cpu.MaxClockSpeed, cpu.ExternalBusClockSpeed });
                Assert.Equal(Processor.ProcessorFamily.Intel_Core_i7_processor, cpu.Family);
                Assert.Equal(Processor.ProcessorUpgrade.Socket_LGA1700, cpu.UpgradeInformation);

                MemoryModule[] modules = hw.MemoryModules;
                Assert.Equal(new[] { "BANK 0", "BANK 1" }, modules.Select(m => m.BankLabel).ToArray());
                MemoryModule module = modules[0];
                // 16UL << 30 is 16 GiB, so Capacity is counted in bytes.
                Assert.Equal(16UL << 30, module.Capacity);
                Assert.Equal(MemoryModule.FormFactorEnum.DIMM, module.FormFactor);
                Assert.Equal(MemoryModule.MemoryType.DDR4, module.Type);
                Assert.Equal(3200u, module.Speed);
                Assert.Equal(new[] { "Example Memory", "1A2B3C4D", "9876543210", "EM16G3200" }, new[] { module.Manufacturer, module.SerialNumber, module.AssetTag, module.PartNumber });

                // The model and serial number come from the CIM_PhysicalPackage, not the chassis or the card.
                MediaDevice disk = Assert.Single(hw.MediaDevices);
                Assert.Equal(new[] { "EXAMPLE SSD 1TB", "S1234567890" }, new[] { disk.ModelNumber, disk.SerialNumber });
                // The maximum media size is passed through unchanged as a 64-bit number.
                Assert.Equal(1000204886UL, disk.MaxMediaSize);
                Assert.Equal(new[] { true, false, true }, new[] { disk.Capabilities.Writable, disk.Capabilities.Removable_Media, disk.Capabilities.SMART_Notification });

                // Sensors, fans and power supplies each come back as a single entry flagged not
                // valid, rather than as an empty list.
                Assert.False(Assert.Single(hw.Sensors).DataValid);
                Assert.False(Assert.Single(hw.Fans).DataValid);
                Assert.False(Assert.Single(hw.PowerSupplies).DataValid);
                Assert.False(hw.VproTable.TableValid);
                Assert.False(hw.AmtInfo.DataValid);
                // Called only for its effect on the device; the test passes as long as it does not
                // throw.
                hw.SetUpdateMediaDeviceTableState(true, false);
            }
        }

        [Fact]
        public void FieldReplaceableUnitsAndBatteriesComeFromTheDevice()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IHardwareAsset hw = amt.HardwareAsset;
                // The location is the PCI routing ID: bus << 8 | device << 3 | function.
                FieldReplaceableUnit[] frus = hw.FRUs;
                // Device IDs come back as decimal text.
                Assert.Equal(new[] { "4369", "8738" }, frus.Select(f => f.DeviceID).ToArray());
                // Traced through the formula: 16 is 0 << 8 | 2 << 3 | 0, device 2 on bus 0, and
                // 769 is 3 << 8 | 0 << 3 | 1, function 1 of device 0 on bus 3.
                Assert.Equal(new ushort[] { 16, 769 }, frus.Select(f => f.DeviceLocation).ToArray());
                FieldReplaceableUnit usb = frus[1];
                // Vendor, subvendor and subsystem IDs are plain numbers, checked here in decimal.
                Assert.Equal(new ushort[] { 4660, 22136, 39612 }, new[] { usb.VendorID, usb.SubvendorID, usb.SubsystemID });
                Assert.Equal(new byte[] { 1, 48, 3, 12 }, new[] { usb.RevisionID, usb.ProgIf, usb.Subclass, usb.ClassCode });

                // Batteries and BatteriesEx must decode the same single battery identically, so
                // the loop runs the same checks on each.
                foreach (PortableBattery battery in new[] { Assert.Single(hw.Batteries), Assert.Single(hw.BatteriesEx) })
                {
                    Assert.Equal(new[] { "EX-56", "Rear bay", "Example Cells", "01/15/2025", "BAT-0042", "1.1" },
                        new[] { battery.DeviceName, battery.Location, battery.Manufacturer, battery.ManufactureDate, battery.SerialNumber, battery.SBDSVersionNumber });
                    Assert.Equal(new uint[] { 56000, 11400, 10, 2, 6 },
                        new uint[] { battery.DesignCapacity, battery.DesignVoltage, battery.DesignCapacityMultiplier, battery.MaximumErrorInBatteryData, battery.DeviceChemistryX });
                }
            }
        }

        [Fact]
        public void ProcessorCodesAreDecodedByTheSmbiosTables()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // Codes past one byte; a gap in the table; codes that used to share a member with a later one.
                WithRaw("CIM_Processor", "Family", new[] { "773", "23" }, () =>
                    Assert.Equal(new[] { Processor.ProcessorFamily.Intel_Core_Ultra_5, Processor.ProcessorFamily.Other }, amt.HardwareAsset.CPUs.Select(c => c.Family).ToArray()));
                WithRaw("CIM_Processor", "Family", new[] { "32", "38" }, () =>
                    Assert.Equal(new[] { Processor.ProcessorFamily.Power_PC_Family, Processor.ProcessorFamily.Power_PC_x704 }, amt.HardwareAsset.CPUs.Select(c => c.Family).ToArray()));
                WithRaw("CIM_Processor", "Family", new[] { "134", "135" }, () =>
                    Assert.Equal(new[] { Processor.ProcessorFamily.AMD_Turion_64_Mobile_Technology, Processor.ProcessorFamily.Dual_Core_AMD_Opteron_Processor_Family }, amt.HardwareAsset.CPUs.Select(c => c.Family).ToArray()));

                // 6 is "no upgrade", not Unknown; 0 has no case and reads Other.
                WithRaw("CIM_Processor", "UpgradeMethod", new[] { "6", "0" }, () =>
                    Assert.Equal(new[] { Processor.ProcessorUpgrade.None, Processor.ProcessorUpgrade.Other }, amt.HardwareAsset.CPUs.Select(c => c.UpgradeInformation).ToArray()));

                // CIM_Processor's "Other" is 7; a code past it is Unknown.
                WithRaw("CIM_Processor", "CPUStatus", new[] { "7", "9" }, () =>
                    Assert.Equal(new[] { Processor.ProcessorStatus.Other, Processor.ProcessorStatus.Unknown }, amt.HardwareAsset.CPUs.Select(c => c.Status).ToArray()));
            }
        }

        [Fact]
        public void MemoryCodesAreDecodedByFormFactorAndCimMemoryTypeTables()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // Form factors are SMBIOS codes (0 has no case); memory types the CIM codes, where 3 is
                // synchronous DRAM (the SMBIOS table would say DRAM).
                WithRaw("CIM_PhysicalMemory", "FormFactor", new[] { "13", "0" }, () =>
                    WithRaw("CIM_PhysicalMemory", "MemoryType", new[] { "3", "34" }, () =>
                    {
                        MemoryModule[] modules = amt.HardwareAsset.MemoryModules;
                        Assert.Equal(new[] { MemoryModule.FormFactorEnum.SODIMM, MemoryModule.FormFactorEnum.Unknown }, modules.Select(m => m.FormFactor).ToArray());
                        Assert.Equal(new[] { MemoryModule.MemoryType.Synchronous_DRAM, MemoryModule.MemoryType.DDR5 }, modules.Select(m => m.Type).ToArray());
                    }));
            }
        }

        [Fact]
        public void ADeviceFailureIsAGeneralErrorOfTheOperation()
        {
            // Single makes sure there is exactly one package, so removing it leaves the computer
            // system with none.
            AmtDevice.Instance package = Assert.Single(Instances("CIM_ComputerSystemPackage"));
            fixture.Device.Model.Remove(package);
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    // The device's failure reaches the caller as this exception, with the
                    // GeneralError code.
                    HardwareAssetManagabilityException e = Assert.Throws<HardwareAssetManagabilityException>(() => amt.HardwareAsset.ComputerSystem);
                    Assert.Equal(HardwareAssetFailure.GeneralError, e.Failure);
                    // Source names the failing operation, GetComputerSystem, rather than the
                    // ComputerSystem property that was read.
                    Assert.Equal("GetComputerSystem", e.Source);
                }
            }
            finally
            {
                // Put back in the finally so later tests in this class still find the package.
                fixture.Device.Model.Add(package);
            }
        }
    }
}
