using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Common.Utils;
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;

namespace Intel.Manageability.ACL
{
    /// <summary>
    /// Implements IACL over ACLWSMAN. It also gives the backend and the user helpers the status
    /// mapping and the handle look-up they share.
    /// </summary>
    internal class ACLManager : BaseImpl, IACL, IDisposable
    {
        private const string GENERAL_FAILURE_MESSAGE = "Fail to {0} user information. {1} returned {2} ";
        private IACLInternal aclInternal;
        private bool _disposed;

        internal ACLManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            aclInternal = new ACLWSMAN(AMTInstance);
        }

        /// <summary>
        /// The backend, for DigestUser and KerberosUser.
        /// </summary>
        internal IACLInternal ACLInternal
        {
            get { return aclInternal; }
        }

        public UserEntry<DigestEntry> Digest
        {
            get { return aclInternal.Digest; }
        }

        public UserEntry<KerberosEntry> Kerberos
        {
            get { return aclInternal.Kerberos; }
        }

        public string GetAdmin()
        {
            return aclInternal.GetAdmin();
        }

        /// <summary>
        /// The password is sent as the digest of the new name, the device's digest realm and the
        /// password.
        /// </summary>
        public void UpdateAdmin(string newUserName, SecureString password)
        {
            aclInternal.UpdateAdmin(newUserName, ComputeDigestPassword(newUserName, aclInternal.GetDigestRealm(), password));
        }

        /// <summary>
        /// Always throws: the ACLManageabilityException of a device status other than success,
        /// with the operation name op as its source.
        /// </summary>
        internal void ParseException(PT_STATUS status, string verb, string method, string op)
        {
            ACLFailures failure;
            switch (status)
            {
                case PT_STATUS.PT_STATUS_INVALID_NAME:
                    failure = ACLFailures.InvalidUserName;
                    break;
                case PT_STATUS.PT_STATUS_DUPLICATE:
                    failure = ACLFailures.UserEntryAlreadyExists;
                    break;
                default:
                    failure = ACLFailures.GeneralError;
                    break;
            }
            throw new ACLManageabilityException(string.Format(GENERAL_FAILURE_MESSAGE, verb, method, StatusCodes.ToString(status)),
                op, MachineAddress, failure, string.Empty, (uint)status);
        }

        /// <summary>
        /// Returns the handle of the user with the given digest name or Base64 Kerberos SID; a
        /// name that no entry has gives UserNameDoesNotExists.
        /// </summary>
        internal uint GetUserHandle(string nameOrSid)
        {
            foreach (uint handle in aclInternal.GetAllUsersHandles())
            {
                if (aclInternal.GetUserNameOrSid(handle) == nameOrSid)
                {
                    return handle;
                }
            }
            throw new ACLManageabilityException(ACLFailures.UserNameDoesNotExists + ": " + nameOrSid, "GetUserHandle", MachineAddress,
                ACLFailures.UserNameDoesNotExists, string.Empty);
        }

        /// <summary>
        /// The 16 bytes of MD5 over the UTF-8 text "name:realm:password" (the HTTP digest HA1); a
        /// null password counts as empty.
        /// </summary>
        internal static byte[] ComputeDigestPassword(string userName, string realm, SecureString password)
        {
            byte[] prefix = Encoding.UTF8.GetBytes(userName + ":" + realm + ":");
            byte[] secret = password == null ? new byte[0] : password.ConvertToByteArray();
            byte[] input = new byte[prefix.Length + secret.Length];
            try
            {
                Buffer.BlockCopy(prefix, 0, input, 0, prefix.Length);
                Buffer.BlockCopy(secret, 0, input, prefix.Length, secret.Length);
                using (MD5 md5 = MD5.Create())
                {
                    return md5.ComputeHash(input);
                }
            }
            finally
            {
                Array.Clear(secret, 0, secret.Length);
                Array.Clear(input, 0, input.Length);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (disposing)
            {
                aclInternal.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
