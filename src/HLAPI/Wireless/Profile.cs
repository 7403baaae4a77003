using Intel.Manageability.Exceptions;
using System.Text.RegularExpressions;

namespace HLAPI.Wireless
{
    /// <summary>
    /// Abstract class that represents a wifi profile
    /// </summary>
    public abstract class Profile
    {
        /// <summary>
        /// Stays null until SSID is assigned; a null or empty SSID skips the format checks below.
        /// </summary>
        private string ssid;
        private string profileName;

        private const int PRIME_NUMBER = 397;

        // These are the special characters that cannot exist in a profile name as per spec
        private const string VALID_PROFILE_NAME = "[\\\\/:*?<>|\"]+";

        // these are the characters that CSAPP can't handle in initial position of ssid
        private const string INVALID_SSID_START = "^[ !#;]+";

        // These are the special characters that cannot exist in a ssid name as per spec
        private const string INVALID_SSID = "[\\?\"\\$\\[\\\\\\]\\+]+";

        //Checks that PSK passphrase string is 8 to 63 characters, excluding ':' (colon), ',' (comma) and '‖' (double vertical bar)
        internal static void ValidatePSKPassphrase(string pskPassphrase)
        {
            if (pskPassphrase.Length < 8)
                throw new ManageabilityIllegalInputException("PSKPassphrase string must contain at least 8 characters");
            if (pskPassphrase.Length > 63)
                throw new ManageabilityIllegalInputException("PSKPassphrase's max length is 63 characters");
            foreach (char character in pskPassphrase)
            {
                // The error message includes the rejected passphrase text.
                if (character == ':')
                    throw new ManageabilityIllegalInputException("PSKPassphrase \"" + pskPassphrase + "\" is not valid. PSKPassphrase cannot contain ':' character");
                if (character == ',')
                    throw new ManageabilityIllegalInputException("PSKPassphrase \"" + pskPassphrase + "\" is not valid. PSKPassphrase cannot contain ',' character");
                if (character == '‖')
                    throw new ManageabilityIllegalInputException("PSKPassphrase \"" + pskPassphrase + "\" is not valid. PSKPassphrase cannot contain '‖' character");
            }
        }

        /// <summary>
        /// Gets the profile name.
        /// </summary>
        public string ProfileName
        {
            get
            {
                return profileName;
            }
            internal set
            {
                //ProfileName check as per spec:
                //•	Length is 0 
                //•	Length is >32
                //•	Literal '<', '>', ':', '\', '/', '', '*',’?’ (see valid profile name regex)

                if (string.IsNullOrEmpty(value))
                    throw new ManageabilityIllegalInputException("ProfileName could not be null or empty");

                // Null or empty names are rejected before this, so a valid name has 1 to 32
                // characters.
                if (value.Length > 32)
                    throw new ManageabilityIllegalInputException("ProfileName's max length is 32 characters");

                if (Regex.IsMatch(value, VALID_PROFILE_NAME))
                    throw new ManageabilityIllegalInputException("ProfileName /" + value + " is not valid. ProfileName cannot contain these characters: \\ / : * ? < > | or \"");

                profileName = value;
            }
        }

        /// <summary>
        /// Gets the SSID.
        /// </summary>
        public string SSID
        {
            get
            {
                return ssid;
            }
            set
            {
                // SSID checks:
                if (!string.IsNullOrEmpty(value))
                {
                    //SSID check as per spec:
                    //Length > 32
                    //Special characters (see invalid ssid regex)
                    //Cannot start with a space, #, !, ; (see invalid SSID start regex)
                    if (value.Length > 32)
                        throw new ManageabilityIllegalInputException("SSID string length must be between 1 to 32 characters long");

                    // The start check runs before the general character check; for example "#home"
                    // fails here and "ho+me" fails on the next check.
                    if (Regex.IsMatch(value, INVALID_SSID_START))
                        throw new ManageabilityIllegalInputException("SSID \"" + value + "\" is not valid. SSID string cannot begin with these characters:  !, # or ;. ");

                    if (Regex.IsMatch(value, INVALID_SSID))
                        throw new ManageabilityIllegalInputException("SSID \"" + value + "\" is not valid. SSID string cannot contain these 7 characters: +, $, ?, \",  [, \\, or ]");
                }

                // Null and empty values are stored as they are, without validation.
                ssid = value;
            }
        }

        /// <inheritdoc/>
        public bool Equals(Profile other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Equality only looks at name and SSID; subclass fields are not compared, although
            // Equals(object) also requires the same runtime type.
            return other.ProfileName == ProfileName && other.SSID == SSID;
        }
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Throws if SSID is null, which the setter allows.
            return (ProfileName.GetHashCode() * PRIME_NUMBER) ^ SSID.GetHashCode();
        }
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The runtime types must match, so two different Profile subclasses with the same name
            // and SSID are not equal.
            if (obj.GetType() != GetType())
                return false;
            return Equals((Profile)obj);
        }
        /// <inheritdoc/>
        public static bool operator ==(Profile left, Profile right)
        {
            // object.Equals handles null on either side before the override is called.
            return Equals(left, right);
        }
        /// <inheritdoc/>
        public static bool operator !=(Profile left, Profile right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Leaves ProfileName unset, so the name validation is bypassed for instances built this
        /// way.
        /// </summary>
        internal Profile() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Profile"/> class using the specified <paramref name="profileName"/>.
        /// </summary>
        /// <param name="profileName">The profile name to set.</param>
        protected Profile(string profileName)
        {
            // Goes through the setter so that the name rules are enforced when a profile is built.
            ProfileName = profileName;
        }
    }
}
