/*
 * Declares the device calls behind the ACL feature, which DigestUser and KerberosUser reach
 * through ACLManager.ACLInternal. A digest user is created with a password hashed over the realm
 * from GetDigestRealm. A Kerberos user is created with a null digest password.
 */
using System;
using System.Collections.Generic;

namespace Intel.Manageability.ACL
{
    /// <summary>
    /// The device calls of the ACL feature. Digest passwords are the 16 bytes of
    /// MD5("name:realm:password").
    /// </summary>
    internal interface IACLInternal : IDisposable
    {
        UserEntry<DigestEntry> Digest { get; set; }

        UserEntry<KerberosEntry> Kerberos { get; set; }

        void UpdateAdmin(string newUserName, byte[] digestPassword);

        string GetAdmin();

        /// <summary>
        /// The realm is part of the MD5 input, so it must be fetched before a digest password can
        /// be computed.
        /// </summary>
        string GetDigestRealm();

        KerberosEntry GetKerberosUser(uint handle);

        DigestEntry GetDigestUser(uint handle);

        string GetUserNameOrSid(uint handle);

        uint[] GetAllUsersHandles();

        void UpdateUser(KerberosEntry user, byte[] digestPass);

        void CreateUser(KerberosEntry user, byte[] digestPass);

        void DeleteUser(string name);

        List<KerberosEntry> GetAllKerbUsers();

        KerberosEntry GetKerberosUser(string userName);

        void UpdateUser(DigestEntry user, byte[] digestPass);

        /// <summary>
        /// DigestUser.CreateOrUpdateUser sends both new and existing names through this call.
        /// </summary>
        void CreateUser(DigestEntry user, byte[] digestPass);

        List<DigestEntry> GetAllDigestUsers();

        DigestEntry GetDigestUser(string userName);
    }
}
