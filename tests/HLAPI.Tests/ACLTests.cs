/*
 * Tests the library's access-control list against the simulated device that DeviceFixture
 * provides. Digest and Kerberos users are created, updated, listed and deleted through
 * amt.Config.ACL. Each change is checked by reading it back and by opening a new connection as the
 * affected account, so a refused login shows up as a ManageabilityException from
 * AMTInstanceFactory.CreateEX. All tests share one fixture device, so each test deletes the users
 * it creates, and the admin test restores the fixture's own account before it ends.
 */
using System;
using System.Collections.Generic;
using Intel.Manageability;
using Intel.Manageability.ACL;
using Intel.Manageability.Exceptions;
using Xunit;

namespace HLAPI.Tests
{
    public class ACLTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public ACLTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>A connection as the given account.</summary>
        private IAMTInstance Connect(string user, string password)
        {
            // The fixture's connection info is taken with the given password and its user name
            // replaced, so the new connection logs in as that account rather than as the fixture's
            // admin.
            ConnectionInfoEX info = fixture.Info(password);
            info.UserName = user;
            return AMTInstanceFactory.CreateEX(info);
        }

        [Fact]
        public void ADigestUserIsCreatedUpdatedListedAndDeletedAndTheDeviceAcceptsItsPassword()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                UserEntry<DigestEntry> digest = amt.Config.ACL.Digest;
                // Two realms and network-only access are set so that the read-back can show that
                // both are stored.
                DigestEntry user = new DigestEntry { UserName = "operator", Realms = new List<Realm> { Realm.Redirection, Realm.HardwareAsset }, Access = AccessPermission.NetworkAccess };
                digest.CreateOrUpdateUser(user, DeviceFixture.Secure("Op3rator!"));
                DigestEntry read = digest.GetUser("operator");
                Assert.Equal(AccessPermission.NetworkAccess, read.Access);
                Assert.Equal(user.Realms, read.Realms);
                // CreateEX succeeding as the new user shows the device accepts the password; the
                // version check only confirms that the connection works.
                using (IAMTInstance asOperator = Connect("operator", "Op3rator!"))
                {
                    Assert.Equal(16, asOperator.MajorVersion);
                }

                user.Access = AccessPermission.AnyAccess;
                user.Realms = new List<Realm> { Realm.RemoteControl };
                // A second CreateOrUpdateUser with the same name replaces the access, the realms
                // and the password instead of adding a user, which Assert.Single below checks.
                digest.CreateOrUpdateUser(user, DeviceFixture.Secure("N3wSecret!"));
                read = Assert.Single(digest.GetAllUsers());
                Assert.Equal(AccessPermission.AnyAccess, read.Access);
                Assert.Equal(new List<Realm> { Realm.RemoteControl }, read.Realms);
                // After the update, the old password must be refused and the new one accepted.
                Assert.ThrowsAny<ManageabilityException>(() => Connect("operator", "Op3rator!"));
                Connect("operator", "N3wSecret!").Dispose();

                digest.DeleteUser("operator");
                Assert.Empty(digest.GetAllUsers());
                // Once the user is deleted, the device refuses its last password too.
                Assert.ThrowsAny<ManageabilityException>(() => Connect("operator", "N3wSecret!"));
            }
        }

        [Fact]
        public void UsersPastTheDevicesFirstReplyAreListedAndDeleted()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                UserEntry<DigestEntry> digest = amt.Config.ACL.Digest;
                // Fifty-two users are more than the device returns in its first reply, so
                // GetAllUsers must gather the rest with further requests to reach this count.
                for (int i = 1; i <= 52; i++)
                    digest.CreateOrUpdateUser(new DigestEntry { UserName = "user" + i, Realms = new List<Realm> { Realm.Storage }, Access = AccessPermission.AnyAccess }, DeviceFixture.Secure("Us3r!"));
                Assert.Equal(52, digest.GetAllUsers().Count);
                for (int i = 52; i >= 1; i--)
                    digest.DeleteUser("user" + i);
                Assert.Empty(digest.GetAllUsers());
            }
        }

        [Fact]
        public void AKerberosUserIsCreatedUpdatedListedAndDeleted()
        {
            // A fixed binary SID, Base64 encoded, is the name a KerberosEntry carries; it must
            // come back unchanged in UserNameOrSID.
            string sid = Convert.ToBase64String(new byte[] { 1, 5, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0, 42, 42, 42, 42 });
            using (IAMTInstance amt = fixture.Connect())
            {
                UserEntry<KerberosEntry> kerberos = amt.Config.ACL.Kerberos;
                // Kerberos users are created with no password, so null is passed.
                kerberos.CreateOrUpdateUser(new KerberosEntry(sid, new List<Realm> { Realm.Storage }, AccessPermission.LocalAccess), null);
                Assert.Equal(AccessPermission.LocalAccess, kerberos.GetUser(sid).Access);

                kerberos.CreateOrUpdateUser(new KerberosEntry(sid, new List<Realm> { Realm.Storage, Realm.EventManager }, AccessPermission.AnyAccess), null);
                KerberosEntry read = Assert.Single(kerberos.GetAllUsers());
                Assert.Equal(sid, read.UserNameOrSID);
                Assert.Equal(AccessPermission.AnyAccess, read.Access);
                Assert.Equal(new List<Realm> { Realm.Storage, Realm.EventManager }, read.Realms);
                // Kerberos users are kept apart from digest users: creating one leaves the digest
                // list empty.
                Assert.Empty(amt.Config.ACL.Digest.GetAllUsers());

                kerberos.DeleteUser(sid);
                Assert.Empty(kerberos.GetAllUsers());
            }
        }

        [Fact]
        public void UpdatingTheAdminChangesTheAccountTheDeviceAccepts()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // Before the change, the admin account is the fixture's user.
                Assert.Equal(DeviceFixture.User, amt.Config.ACL.GetAdmin());
                amt.Config.ACL.UpdateAdmin("root", DeviceFixture.Secure("R00tSecret!"));
            }
            // After UpdateAdmin has renamed the admin and changed its password, the fixture's own
            // account is refused.
            Assert.ThrowsAny<ManageabilityException>(() => fixture.Connect());
            using (IAMTInstance amt = Connect("root", "R00tSecret!"))
            {
                Assert.Equal("root", amt.Config.ACL.GetAdmin());
                // Restores the fixture's admin name and password; without this, every later
                // fixture.Connect against the shared device would be refused.
                amt.Config.ACL.UpdateAdmin(DeviceFixture.User, DeviceFixture.Secure(DeviceFixture.Password));
            }
            // Connecting as the fixture again shows that the restore took effect.
            fixture.Connect().Dispose();
        }

        [Fact]
        public void RefusedNamesAndUnknownUsersMapToTheirFailures()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                // The fixture's own user name is the admin name, so a digest user of that name is
                // refused as InvalidUserName.
                DigestEntry admin = new DigestEntry { UserName = DeviceFixture.User, Realms = new List<Realm> { Realm.Redirection }, Access = AccessPermission.AnyAccess };
                Assert.Equal(ACLFailures.InvalidUserName,
                    Assert.Throws<ACLManageabilityException>(() => amt.Config.ACL.Digest.CreateOrUpdateUser(admin, DeviceFixture.Secure("Adm1nSecret!"))).Failure);
                Assert.Equal(ACLFailures.UserNameDoesNotExists,
                    Assert.Throws<ACLManageabilityException>(() => amt.Config.ACL.Digest.DeleteUser("nobody")).Failure);
                // An admin name of 33 characters is also refused as InvalidUserName, before the
                // password plays any part.
                Assert.Equal(ACLFailures.InvalidUserName,
                    Assert.Throws<ACLManageabilityException>(() => amt.Config.ACL.UpdateAdmin(new string('a', 33), DeviceFixture.Secure("x"))).Failure);
            }
        }
    }
}
