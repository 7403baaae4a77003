using System.Security.Cryptography.X509Certificates;

namespace Intel.Manageability.CertificateManagement
{
    /// <summary>
    /// Certificate store of Intel AMT.
    /// </summary>
    public interface ICertificateManagement
    {
        /// <summary>
        /// When true, certificates that the library adds (for example for an MPS with mutual
        /// TLS) are left in the store when no longer used. False by default.
        /// </summary>
        bool ManageCertificateManually { get; set; }
    }

    /// <summary>
    /// Device side of the certificate store. A certificate is named by its handle, the number
    /// at the end of its InstanceID "Intel(r) AMT Certificate: Handle: N". Every method throws
    /// CertificateManagementManageabilityException on failure.
    /// </summary>
    internal interface ICertificateManagementInternal
    {
        /// <summary>
        /// Returns the handle of the stored certificate with the same content, or null.
        /// </summary>
        string GetCertificateHandle(X509Certificate2 certificate);

        /// <summary>
        /// Stores the certificate and returns its handle.
        /// </summary>
        string AddCertificate(X509Certificate2 certificate);

        /// <summary>
        /// Stores the RSA private key of the certificate.
        /// </summary>
        void AddKey(X509Certificate2 certificate);

        /// <summary>
        /// Deletes the certificate with the given handle.
        /// </summary>
        void RemoveCertificate(string handle);
    }
}
