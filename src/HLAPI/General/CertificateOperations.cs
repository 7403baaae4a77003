using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace HLAPI.General
{
    /// <summary>
    /// Certificate helpers: the client certificate look-up in the certificate stores and the cache
    /// of the TLS certificate chains the devices presented.
    /// </summary>
    public static class CertificateOperations
    {
        private static readonly Dictionary<string, X509Certificate2[]> tlsCertificateCache = new Dictionary<string, X509Certificate2[]>();

        /// <summary>
        /// The certificates whose subject name contains the given name, from the "My" store of the
        /// current user and then of the local machine; an empty collection when none matches.
        /// </summary>
        public static X509CertificateCollection getCertFromStore(string certificateName)
        {
            X509CertificateCollection result = new X509CertificateCollection();
            foreach (StoreLocation location in new StoreLocation[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                X509Store store = new X509Store(StoreName.My, location);
                try
                {
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    result.AddRange(store.Certificates.Find(X509FindType.FindBySubjectName, certificateName, false));
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // A store that does not exist holds no certificate.
                }
                finally
                {
                    store.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps the TLS certificate chain that the given host presented; a later chain of the same
        /// host replaces it.
        /// </summary>
        public static void AddTlsCertificateCache(string host, X509Certificate2[] chain)
        {
            lock (tlsCertificateCache)
            {
                tlsCertificateCache[host] = chain;
            }
        }
    }
}
