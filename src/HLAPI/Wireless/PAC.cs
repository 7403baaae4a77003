/*
 * Carries a protected access credential as raw bytes with an optional password, and compares
 * instances by value over both. The two-argument constructor requires a non-empty credential
 * whenever a non-empty password is given. The password setter enforces the length limit on every
 * assignment, including the one in that constructor.
 */
using Intel.Manageability.Exceptions;

namespace HLAPI.Wireless
{
    public class PAC
    {
        internal PAC()
        {
        }

        public PAC(byte[] protectedAccessCredential)
        {
            ProtectedAccessCredential = protectedAccessCredential;
        }

        public PAC(byte[] protectedAccessCredential, string pacPassword)
        {
            // A null or empty password skips this check, so a PAC with no password may also have
            // no credential.
            if (!string.IsNullOrEmpty(pacPassword))
            {
                if (protectedAccessCredential == null || protectedAccessCredential.Length == 0)
                {
                    throw new ManageabilityIllegalInputException(
                        "When PacPassword contains value, ProtectedAccessCredential cannot be null or empty.");
                }
            }
            // Assigning after the check means a rejected input leaves no half-built object behind.
            ProtectedAccessCredential = protectedAccessCredential;
            PACPassword = pacPassword;
        }

        public byte[] ProtectedAccessCredential { get; set; }

        private string pacPassword;

        public string PACPassword
        {
            get => pacPassword;
            set
            {
                // The bound is >= 256, so exactly 255 characters is accepted; null is also
                // allowed.
                if (value != null && value.Length >= 256)
                {
                    throw new ManageabilityIllegalInputException("PACPassword's max length is 255 characters");
                }
                pacPassword = value;
            }
        }

        private const int PRIME_NUMBER = 397;

        public bool Equals(PAC other)
        {
            if (other == null)
                return false;

            return ReferenceEquals(this, other) ||
                   (other.PACPassword == PACPassword
                    && other.ProtectedAccessCredential == ProtectedAccessCredential);
        }

        public override int GetHashCode()
        {
            // Uses the same multiply-by-397-and-xor mix as Equals' members, with null members
            // hashing as 0.
            return ((PACPassword?.GetHashCode() ?? 0) * PRIME_NUMBER) ^ (ProtectedAccessCredential?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Requires the exact type, so a subclass instance never equals a PAC.
            return obj.GetType() == typeof(PAC) && Equals((PAC) obj);
        }

        public static bool operator ==(PAC left, PAC right)
        {
            // Both null gives true and exactly one null gives false; otherwise left.Equals(right)
            // decides.
            return Equals(left, right);
        }

        public static bool operator !=(PAC left, PAC right)
        {
            return !Equals(left, right);
        }
    }
}
