using System;
using System.Collections.Generic;
using System.Security;
using Intel.Manageability.Impl;

namespace Intel.Manageability.ACL
{
    /// <summary>
    /// The users of one kind (digest or Kerberos) in the access control list.
    /// </summary>
    /// <typeparam name="T">DigestEntry or KerberosEntry</typeparam>
    public abstract class UserEntry<T> : IDisposable
    {
        internal UserEntry()
        {
        }

        /// <summary>
        /// Adds the user, or updates it when a user of that name already exists.
        /// </summary>
        public abstract void CreateOrUpdateUser(T user, SecureString password);

        /// <summary>
        /// Removes the user with the given name (Base64 SID for a Kerberos user).
        /// </summary>
        public abstract void DeleteUser(string name);

        /// <summary>
        /// Returns the user with the given name (Base64 SID for a Kerberos user).
        /// </summary>
        public abstract T GetUser(string name);

        /// <summary>
        /// Returns every user of this kind.
        /// </summary>
        public abstract List<T> GetAllUsers();

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// The digest users, through the ACL backend of the instance.
    /// </summary>
    internal class DigestUser : UserEntry<DigestEntry>
    {
        private AMTInstanceManager amt;

        internal DigestUser(AMTInstanceManager amtInstanceManager)
        {
            amt = amtInstanceManager;
        }

        private IACLInternal Backend
        {
            get { return ((ACLManager)amt.Config.ACL).ACLInternal; }
        }

        /// <summary>
        /// The password is sent as the digest of the user name, the device's digest realm and the
        /// password.
        /// </summary>
        public override void CreateOrUpdateUser(DigestEntry user, SecureString password)
        {
            IACLInternal backend = Backend;
            backend.CreateUser(user, ACLManager.ComputeDigestPassword(user.UserName, backend.GetDigestRealm(), password));
        }

        public override void DeleteUser(string name)
        {
            Backend.DeleteUser(name);
        }

        public override DigestEntry GetUser(string name)
        {
            return Backend.GetDigestUser(name);
        }

        public override List<DigestEntry> GetAllUsers()
        {
            return Backend.GetAllDigestUsers();
        }

        public override void Dispose()
        {
            amt = null;
        }
    }

    /// <summary>
    /// The Kerberos users, through the ACL backend of the instance. They have no digest password.
    /// </summary>
    internal class KerberosUser : UserEntry<KerberosEntry>
    {
        private AMTInstanceManager amt;

        internal KerberosUser(AMTInstanceManager amtInstanceManager)
        {
            amt = amtInstanceManager;
        }

        private IACLInternal Backend
        {
            get { return ((ACLManager)amt.Config.ACL).ACLInternal; }
        }

        public override void CreateOrUpdateUser(KerberosEntry user, SecureString password)
        {
            Backend.CreateUser(user, null);
        }

        public override void DeleteUser(string name)
        {
            Backend.DeleteUser(name);
        }

        public override KerberosEntry GetUser(string name)
        {
            return Backend.GetKerberosUser(name);
        }

        public override List<KerberosEntry> GetAllUsers()
        {
            return Backend.GetAllKerbUsers();
        }

        public override void Dispose()
        {
            amt = null;
        }
    }
}
