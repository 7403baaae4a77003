using System.Security;

namespace Intel.Manageability.ACL
{
    /// <summary>
    /// The access control list of Intel AMT: the admin user, and the digest and Kerberos users.
    /// </summary>
    public interface IACL
    {
        /// <summary>
        /// The digest users
        /// </summary>
        UserEntry<DigestEntry> Digest { get; }

        /// <summary>
        /// The Kerberos users
        /// </summary>
        UserEntry<KerberosEntry> Kerberos { get; }

        /// <summary>
        /// Returns the admin user's name.
        /// </summary>
        string GetAdmin();

        /// <summary>
        /// Sets the admin user's name and password.
        /// </summary>
        void UpdateAdmin(string newUserName, SecureString password);
    }
}
