/*
 * Tests the storage API and its admin API on the fixture device, which starts with one enterprise
 * and one application from another vendor. Applications are registered under a different name in
 * each test, create blocks, write and read them, share them through permission groups and are
 * unregistered, while the admin side adds enterprises and partner allocations and reports
 * statistics. The library checks name lengths itself before asking the device, and it passes a
 * device refusal on with its failure code and status.
 */
using System;
using System.Linq;
using Intel.Manageability;
using Intel.Manageability.Storage;
using Intel.Manageability.Storage.Admin;
using Xunit;

#pragma warning disable 618 // the storage types are marked obsolete

namespace HLAPI.Tests
{
    public class StorageTests : IClassFixture<DeviceFixture>
    {
        // The enterprise and the other vendor's application that the stand-in starts with (Data/storage.xml).
        private const string Enterprise = "Example Enterprise";
        private static readonly Guid InventoryAgent = new Guid("6b1f0c2e-3d4a-4b5c-8d9e-0f1a2b3c4d5e");

        private readonly DeviceFixture fixture;

        public StorageTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Byte i is i*7 truncated to a byte, for example i=40 gives 280, stored as 24, so every
        /// block gets known, varied content.
        /// </summary>
        private static byte[] Bytes(int count)
        {
            return Enumerable.Range(0, count).Select(i => (byte)(i * 7)).ToArray();
        }

        /// <summary>
        /// Reads back the application's only block and that block's only group; Single fails if
        /// there are more.
        /// </summary>
        private static IBlockPermissions GroupOnDevice(IStorageApplication app)
        {
            return app.GetBlocks().Single().PermissionGroups.Single();
        }

        [Fact]
        public void AnApplicationStoresABlockAndSharesItThroughAGroup()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IStorageApplication app = amt.Storage.RegisterApplication(Enterprise, "Test Vendor", "Block Test", Guid.NewGuid());
                // The data is 904 bytes longer than the MTU, so one write and one read cover more
                // than an MTU.
                byte[] data = Bytes((int)amt.Storage.MTU + 904);
                IBlock block = app.CreateBlock("notes", (uint)data.Length, false);
                // WriteToBlock returns how many bytes it wrote, here all of them.
                Assert.Equal((uint)data.Length, block.WriteToBlock(0, (uint)data.Length, data));
                // Only count bytes of a longer array are written.
                Assert.Equal(2u, block.WriteToBlock(0, 2, new byte[] { data[0], data[1], (byte)(data[2] + 1) }));
                int read;
                Assert.Equal(data, block.ReadFromBlock(0, (uint)data.Length, out read));
                Assert.Equal(data.Length, read);

                IBlockPermissions group = block.CreatePermissionGroup("readers", PermissionEnum.Read);
                IVendorApplication agent = app.VendorApps.Single(a => a.Application == "Inventory Agent");
                // One member is a specific application and the other a filter, which takes no
                // application and so gets null.
                group.AddMember(new PermissionGroupMember(PermissionGroupMemberType.Application, agent));
                group.AddMember(new PermissionGroupMember(PermissionGroupMemberType.FilterMatchesVendorAndEnterprise, null));

                IBlockPermissions stored = GroupOnDevice(app);
                Assert.Equal("readers", stored.Name);
                Assert.Equal(PermissionEnum.Read, stored.Permission);
                // Only the first MemberCount entries of GroupMembers are compared, in the order
                // they were added.
                Assert.Equal(new[] { PermissionGroupMemberType.Application, PermissionGroupMemberType.FilterMatchesVendorAndEnterprise },
                    stored.GroupMembers.Take(stored.MemberCount).Select(m => m.MemberType).ToArray());
                // The stored member is a different object, so the applications are compared by
                // handle.
                Assert.Equal(agent.Handle, stored.GroupMembers[0].Application.Handle);

                // The member reads the block through its own registration.
                IStorageApplication member = amt.Storage.RegisterApplication(Enterprise, "Example Vendor", "Inventory Agent", InventoryAgent);
                // The member finds the shared block under the owner's entry in its own vendor list
                // and reads the same bytes the owner wrote.
                IAccessableBlock shared = member.VendorApps.Single(a => a.Application == "Block Test").GetBlocks().Single();
                Assert.Equal(data, shared.ReadFromBlock(0, (uint)data.Length, out read));
                member.Unregister();

                app.RemoveBlock(block);
                Assert.Empty(app.GetBlocks());
                app.Unregister();
            }
        }

        [Fact]
        public void StorageAdminAddsEnterprisesAndPartnerApplications()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IStorageAdmin admin = amt.StorageAdmin;
                bool added;
                admin.AddEnterprise("Admin Test Enterprise", out added);
                Assert.True(added);
                // AddEnterprise reports through added whether the name was new; adding the same
                // name again gives false.
                admin.AddEnterprise("Admin Test Enterprise", out added);
                Assert.False(added);
                Assert.Contains("Admin Test Enterprise", admin.Enterprises);

                admin.AddPartnerApplication("Partner Vendor", "Partner App", 12288, out added);
                Assert.True(added);
                // A second add for the same partner with another size gives false, and the
                // registered application still gets the first 12288 bytes, as BytesAvailable
                // shows.
                admin.AddPartnerApplication("Partner Vendor", "Partner App", 4096, out added);
                Assert.False(added);

                // The partner allocation is what the application may allocate, and shows in use once allocated.
                IStorageApplication partner = amt.Storage.RegisterApplication("Admin Test Enterprise", "Partner Vendor", "Partner App", Guid.NewGuid());
                Assert.Equal(12288u, partner.BytesAvailable);
                StorageStatistics before = admin.Statistics;
                partner.CreateBlock("partner data", 12288, false);
                // Allocating the whole partner amount raises BytesInUse by exactly 12288 and
                // leaves the capacity as it was; comparing with the earlier statistics keeps other
                // tests' usage out of the check.
                Assert.Equal(before.BytesInUse + 12288, admin.Statistics.BytesInUse);
                Assert.Equal(before.BytesCapacity, admin.Statistics.BytesCapacity);
                partner.Unregister();
            }
        }

        [Fact]
        public void ANameLongerThanTheLimitIsRefusedBeforeTheDeviceIsAsked()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IStorageApplication app = amt.Storage.RegisterApplication(Enterprise, "Test Vendor", "Name Test", Guid.NewGuid());
                // The device would answer InvalidName; the library's own check gives InvalidParameter.
                StorageManagabilityException e = Assert.Throws<StorageManagabilityException>(() => app.CreateBlock(new string('b', 33), 16, false));
                Assert.Equal(StorageFailure.InvalidParameter, e.Failure);
                // The refused call left nothing on the device.
                Assert.Empty(app.GetBlocks());

                IBlock block = app.CreateBlock(new string('b', 32), 16, false);
                // A 17-character group name is refused by the library in the same way, and no
                // group is created.
                e = Assert.Throws<StorageManagabilityException>(() => block.CreatePermissionGroup(new string('g', 17), PermissionEnum.Read));
                Assert.Equal(StorageFailure.InvalidParameter, e.Failure);
                Assert.Empty(app.GetBlocks().Single().PermissionGroups);
            }
        }

        [Fact]
        public void ADeviceRefusalKeepsItsStatusAndFailure()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IStorageApplication app = amt.Storage.RegisterApplication(Enterprise, "Test Vendor", "Space Test", Guid.NewGuid());
                // One byte more than the application has available; the exception keeps both the
                // mapped failure and the device's status code.
                StorageManagabilityException e = Assert.Throws<StorageManagabilityException>(() => app.CreateBlock("too big", app.BytesAvailable + 1, false));
                Assert.Equal(StorageFailure.NotEnoughStorage, e.Failure);
                Assert.Equal(0x0Bu, e.PT_STATUS);

                app.Unregister();
                // After Unregister the application's handle is no longer valid, so further calls
                // fail with InvalidHandle.
                e = Assert.Throws<StorageManagabilityException>(() => app.GetBlocks());
                Assert.Equal(StorageFailure.InvalidHandle, e.Failure);
            }
        }

        [Fact]
        public void SettingAGroupsPermissionChangesItOnTheDevice()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IStorageApplication app = amt.Storage.RegisterApplication(Enterprise, "Test Vendor", "Permission Test", Guid.NewGuid());
                IBlockPermissions group = app.CreateBlock("shared", 16, false).CreatePermissionGroup("writers", PermissionEnum.Read);
                // Setting the property writes the new permission to the device, where the group
                // reads back as ReadWrite with no members.
                group.Permission = PermissionEnum.ReadWrite;

                IBlockPermissions stored = GroupOnDevice(app);
                Assert.Equal(PermissionEnum.ReadWrite, stored.Permission);
                Assert.Equal(0, stored.MemberCount);
            }
        }

        [Fact]
        public void AMemberRegisteredOnTheWayLeavesTheGroupInItsOwnersSession()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IStorageApplication app = amt.Storage.RegisterApplication(Enterprise, "Test Vendor", "Owner Test", Guid.NewGuid());
                IBlockPermissions group = app.CreateBlock("team data", 16, false).CreatePermissionGroup("team", PermissionEnum.Read);
                // The newcomer is made with CreateApplication rather than registered; after it is
                // added and the group is renamed in the owner's session, the device keeps both the
                // new name and the member.
                IApplicationInfo newcomer = amt.Storage.CreateApplication(Enterprise, "Test Vendor", "Newcomer", Guid.NewGuid(), 0, false);
                group.AddMember(new PermissionGroupMember(PermissionGroupMemberType.Application, newcomer));
                group.Name = "team 2";

                IBlockPermissions stored = GroupOnDevice(app);
                Assert.Equal("team 2", stored.Name);
                Assert.Equal("Newcomer", stored.GroupMembers.Take(stored.MemberCount).Single().Application.Application);
            }
        }

        [Fact]
        public void RemovingAMemberCountsOnlyTheMembersRemoved()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IStorageApplication app = amt.Storage.RegisterApplication(Enterprise, "Test Vendor", "Member Test", Guid.NewGuid());
                IBlockPermissions group = app.CreateBlock("members", 16, false).CreatePermissionGroup("members", PermissionEnum.Read);
                PermissionGroupMember byVendor = new PermissionGroupMember(PermissionGroupMemberType.FilterMatchesVendorAndEnterprise, null);
                group.AddMember(byVendor);
                group.AddMember(new PermissionGroupMember(PermissionGroupMemberType.FilterMatchesApplication, null));

                // This application is not a member of the group, so removing it below changes
                // nothing.
                IApplicationInfo stranger = amt.Storage.CreateApplication(Enterprise, "Example Vendor", "Inventory Agent", Guid.Empty, 1, true);
                // The device refuses an application it does not know; the group stays as it was.
                IApplicationInfo unknown = amt.Storage.CreateApplication(Enterprise, "Example Vendor", "Unknown Agent", Guid.Empty, 999, true);
                Assert.Throws<StorageManagabilityException>(() => group.AddMember(new PermissionGroupMember(PermissionGroupMemberType.Application, unknown)));
                group.RemoveMember(new PermissionGroupMember(PermissionGroupMemberType.Application, stranger));
                // Two members remain, the two filters: neither the refused add nor the removal of
                // a non-member changed the count.
                Assert.Equal(2, group.MemberCount);

                // Removing the vendor filter leaves only the application filter, both in the local
                // group and on the device.
                group.RemoveMember(byVendor);
                Assert.Equal(new[] { PermissionGroupMemberType.FilterMatchesApplication },
                    group.GroupMembers.Take(group.MemberCount).Select(m => m.MemberType).ToArray());
                Assert.Equal(1, GroupOnDevice(app).MemberCount);
            }
        }
    }
}
