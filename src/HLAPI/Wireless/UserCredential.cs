/*
 * Validates and stores a user name, password and optional domain, then compares credentials by
 * value. The public constructors chain through the internal name-only constructor, so a bad user
 * name is reported before a bad password. Each value then passes its setter's length limit: 128
 * for the name and domain, 32 for the password. The setters are internal, so code outside the
 * assembly cannot change the values after construction.
 */
using Intel.Manageability.Exceptions;

namespace HLAPI.Wireless
{
    /// <summary>
    /// The user identity object represents a user account on an Active Directory domain.
    /// This object is used during user based authentication.
    /// </summary>
    public class UserCredential
    {
        internal UserCredential()
        {
        }

        internal UserCredential(string userName)
        {
            // Emptiness is checked only here, while the setter checks only length, so an empty
            // name is rejected only on the constructor path.
            if (string.IsNullOrEmpty(userName))
            {
                throw new ManageabilityIllegalInputException("UserName cannot be null or empty");
            }
            UserName = userName;
        }

        public UserCredential(string userName, string password): this(userName)
        {
            // This runs after the chained constructor has already validated and stored the user
            // name.
            if (string.IsNullOrEmpty(password))
            {
                throw new ManageabilityIllegalInputException("Password cannot be null or empty");
            }
            Password = password;
        }

        /// <summary>
        /// The domain has no emptiness check, so null or an empty string is kept as given.
        /// </summary>
        public UserCredential(string userName, string password, string domain): this(userName, password)
        {
            Domain = domain;
        }

        private string userName;

        public string UserName
        {
            get => userName;
            internal set
            {
                // The limit is inclusive: a 128-character name passes and a 129-character name
                // throws.
                if (value != null && value.Length > 128)
                {
                    throw new ManageabilityIllegalInputException("UserName's max length is 128 characters");
                }
                userName = value;
            }
        }

        private string password;

        public string Password
        {
            get => password;
            internal set
            {
                // Unlike PACPassword, this check uses >, so 32 characters is the maximum accepted.
                if (value != null && value.Length > 32)
                {
                    throw new ManageabilityIllegalInputException("Password's max length is 32 characters");
                }
                password = value;
            }
        }

        private string domain;

        public string Domain
        {
            get => domain;
            internal set
            {
                if (value != null && value.Length > 128)
                {
                    throw new ManageabilityIllegalInputException("Domain's max length is 128 characters");
                }
                domain = value;
            }
        }

        private const int PRIME_NUMBER = 397;

        public bool Equals(UserCredential other)
        {
            if (other == null)
                return false;

            // Strings compare with ==, which is ordinal and case-sensitive, so "User" and "user"
            // are different credentials.
            return ReferenceEquals(this, other) ||
                   (other.Domain == Domain
                    && other.Password == Password
                    && other.UserName == UserName);
        }

        public override int GetHashCode()
        {
            // Mixes the domain, password and user name in that order with 397, so the same strings
            // placed in different fields usually hash differently; null fields count as 0.
            return
                ((((Domain?.GetHashCode() ?? 0) * PRIME_NUMBER) ^ (Password?.GetHashCode() ?? 0)) * PRIME_NUMBER) ^
                (UserName?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Requires the exact type, so a derived instance never equals a UserCredential.
            return obj.GetType() == typeof(UserCredential) && Equals((UserCredential) obj);
        }

        public static bool operator ==(UserCredential left, UserCredential right)
        {
            // Both null gives true and exactly one null gives false; otherwise left.Equals(right)
            // decides.
            return Equals(left, right);
        }

        public static bool operator !=(UserCredential left, UserCredential right)
        {
            return !Equals(left, right);
        }
    }
}
