/*
 * Holds a self-issued root certificate, plus an optional server certificate name and
 * name-comparison mode, and compares instances by value over those three members. Each public
 * constructor sets the root through the RootCertificate setter, which rejects null and any
 * certificate whose Subject differs from its Issuer. The operators route through the static
 * object.Equals, which handles null operands and then reaches the overridden Equals(object).
 */
using System.Security.Cryptography.X509Certificates;
using Intel.Manageability.Exceptions;

namespace HLAPI.Wireless
{
    public class CACertificate
    {
        internal CACertificate()
        {
        }

        public CACertificate(X509Certificate2 rootCertificate)
        {
            RootCertificate = rootCertificate;
        }

        public CACertificate(X509Certificate2 rootCertificate, string serverCertificateName,
            ServerCertificateNamesComparison serverCertificateNameComparison)
        {
            // The name is checked before the root is assigned, so an empty name throws even when
            // the certificate would also be rejected.
            if (string.IsNullOrEmpty(serverCertificateName))
            {
                throw new ManageabilityIllegalInputException("ServerCertificateName cannot be null or empty");
            }
            RootCertificate = rootCertificate;
            ServerCertificateName = serverCertificateName;
            ServerCertificateNameComparison = serverCertificateNameComparison;
        }

        public string ServerCertificateName { get; internal set; }

        /// <summary>
        /// Nullable so that the one-argument and internal constructors can leave it unset; an unset
        /// value hashes as 0.
        /// </summary>
        public ServerCertificateNamesComparison? ServerCertificateNameComparison { get; internal set; }

        private X509Certificate2 rootCertificate;

        private const int PRIME_NUMBER = 397;

        public X509Certificate2 RootCertificate
        {
            get => rootCertificate;
            set
            {
                if (value == null)
                {
                    throw new ManageabilityIllegalInputException("Certificate cannot be null or empty");
                }
                // A root is recognised only by being self-issued: a certificate issued to
                // "CN=Root" by "CN=Root" passes, while one issued by another CA throws.
                if (value.Subject != value.Issuer)
                {
                    throw new ManageabilityIllegalInputException("Certificate must be trusted root certificate");
                }
                rootCertificate = value;
            }
        }

        public bool Equals(CACertificate other)
        {
            if (other == null)
                return false;

            return ReferenceEquals(this, other) || 
                   (Equals(other.RootCertificate, RootCertificate)
                    && other.ServerCertificateName == ServerCertificateName
                    && other.ServerCertificateNameComparison == ServerCertificateNameComparison);
        }

        public override int GetHashCode()
        {
            // Combines the hashes as ((root * 397) ^ name) * 397 ^ comparison, with null members
            // counting as 0, so an instance from the internal constructor hashes to 0.
            return
                ((((RootCertificate?.GetHashCode() ?? 0) * PRIME_NUMBER) ^
                  (ServerCertificateName?.GetHashCode() ?? 0)) * PRIME_NUMBER) ^
                ServerCertificateNameComparison.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Requires the exact type, so a derived instance never equals a CACertificate even
            // when its members match.
            return obj.GetType() == typeof(CACertificate) && Equals((CACertificate) obj);
        }

        public static bool operator ==(CACertificate left, CACertificate right)
        {
            // Both null gives true and exactly one null gives false; otherwise left.Equals(right)
            // decides.
            return Equals(left, right);
        }

        public static bool operator !=(CACertificate left, CACertificate right)
        {
            return !Equals(left, right);
        }
    }
}
