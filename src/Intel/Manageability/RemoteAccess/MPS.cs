namespace Intel.Manageability.RemoteAccess
{
    using System.Security.Cryptography.X509Certificates;
    using Intel.Manageability.Exceptions;

    /// <summary>
    /// Manageability Post Services that are stored by CIRA
    /// </summary>
    public struct MPS
    {
        /// <summary>
        /// Format of the MPS address.
        /// </summary>
        private const uint IPv4_FORMAT = 3;
        private const uint IPv6_FORMAT = 4;
        /// <summary>
        /// 0xC9 is 201, the FQDN address format code.
        /// </summary>
        private const uint FQDN_FORMAT = 0xC9;

        /// <summary>
        /// Set the format of the MPS based on the address.
        /// Format 3 = IPv4, Format 4 = IPv6, Format 201 = FQDN
        /// </summary>
        internal uint AddressFormat { get; set; }

        private string _address;
        /// <summary>
        /// MPS IP address or FQDN.
        /// </summary>
        public string Address
        {
            get
            {
                return _address;
            }
            set
            {
                // CheckHostName only rejects text that is neither a DNS name nor an IP address.
                // GetAddressFormat checks the format more strictly afterwards.
                if (System.Uri.CheckHostName(value) == System.UriHostNameType.Unknown)
                {
                    throw new ManageabilityIllegalInputException("Invalid Argument - Unknown Host name");
                }
                else
                {
                    _address = value;
                }
            }
        }
        /// <summary>
        /// MPS port for external connections.
        /// </summary>
        public ushort Port { get; set; }

        /// <summary>
        /// Format of the authentication method.
        /// </summary>
        internal AuthenticationMethod AuthenticationMethod { get; set; }

        /// <summary>
        /// The client certificate to send to the MPS when authenticating.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                return InternalCertificate; 
            }
            set
            {
                // A certificate whose subject equals its issuer is treated as self-signed and
                // rejected. Null is allowed through.
                if (value != null && value.Subject == value.Issuer)
                {
                    throw new ManageabilityIllegalInputException("Invalid certificate. A client certificate must be inserted ");
                }
                InternalCertificate = value;
            }
        }

        /// <summary>
        /// The certificate to send to the MPS when authenticating.
        /// </summary>
        internal X509Certificate2 InternalCertificate { get; set; }

        private string _userName;

        /// <summary>
        /// The username to authenticate with. Can only contain characters a-z, A-Z and 0-9
        /// </summary>
        public string Username
        {
            get
            {
                return _userName;
            }
            set
            {
                if (value != null)
                {
                    foreach (char c in value)
                    {
                        // Only ASCII letters and digits pass. Spaces, underscores and non-ASCII
                        // letters are rejected.
                        if ((c.CompareTo('A') < 0 || c.CompareTo('Z') > 0) && (c.CompareTo('a') < 0 || c.CompareTo('z') > 0)
                            && (c.CompareTo('0') < 0 || c.CompareTo('9') > 0))
                        {
                            throw new ManageabilityIllegalInputException(
                                "Invaild character. User name characters must be alphanumeric characters (A-Z, a-z, and 0-9)");
                        }
                    }
                    // The length is checked after the characters, so an invalid 20-character name
                    // reports the character error first.
                    if (value.Length > 0 && value.Length <= 16)
                    {
                        _userName = value;
                    }
                    else
                        throw new ManageabilityIllegalInputException("User name length must be between 1 and 16 characters");
                }
                else
                    throw new ManageabilityIllegalInputException("User name cannot be null");
            }
        }

        private string _password;
        /// <summary>
        /// The password for the username.
        /// </summary>
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (value != null)
                {
                    // Length must be 8 to 16 before the character rules are checked.
                    if (value.Length >= 8 && value.Length <= 16)
                    {
                        if (!Utils.Utils.ValidatePassword(value))
                        {
                            throw new ManageabilityIllegalInputException(
                                "Password characters must contain at least one digit, at least one non alpha-numeric character, and both lower-case latin and upper-case latin characters");
                        }
                        _password = value;
                    }
                    else
                        throw new ManageabilityIllegalInputException("Password length should be between 8 and 16 characters");
                }
                else throw new ManageabilityIllegalInputException("Password cannot be null");
            }
        }

        private string _certificateName;
        /// <summary>
        /// The certificate name the MPS should be contacted with.
        /// The MPS has to have a certificate where the subject is equal to this value.
        /// </summary>
        public string CommonName
        {
            get
            {
                return _certificateName;
            }
            set
            {
                // An empty name is allowed only for FQDN addresses. This depends on AddressFormat
                // being set before CommonName.
                if (AddressFormat != FQDN_FORMAT && string.IsNullOrEmpty(value))
                {
                    throw new ManageabilityIllegalInputException("CN cannot be null or empty when using IP address");
                }
                // 64 characters is the upper limit. An empty or null name passes this check when
                // the address is an FQDN.
                if (value != null && value.Length > 64)
                {
                    throw new ManageabilityIllegalInputException("Invalid certificate common name");
                }
                _certificateName = value;
            }
        }
        /// <summary>
        /// Constructs a MPS structure to be used with certficate authentication.
        /// </summary>
        /// <param name="address">Address of the Manageabilty Presence Server. This can either be a FQDN or a IP.</param>
        /// <param name="port">Port number of the Manageabilty Presence Server.</param>
        /// <param name="certificate"> certificate of the Manageability Presence Server server.</param>
        /// <param name="certificateCommonName">CommonName of the certificate.</param>
        public MPS(string address, ushort port, X509Certificate2 certificate, string certificateCommonName)
            : this()
        {
            Address = address;
            // The format must be set here, before CommonName is assigned at the end, because the
            // CommonName setter reads it.
            AddressFormat = GetAddressFormat(Address);
            Port = port;
            AuthenticationMethod = AuthenticationMethod.TLSMutual;
            if (certificate == null)
            {
                throw new ManageabilityIllegalInputException("Certificate cannot be null or empty");
            }
            try
            {
                // Reading RawData throws CryptographicException on a certificate without data.
                // That case is reported as an empty certificate.
                if (certificate.RawData.Length > 0)
                {
                    // A certificate with zero-length raw data is not rejected. It leaves
                    // Certificate null.
                    Certificate = certificate;
                }
            }
            catch (System.Security.Cryptography.CryptographicException )
            {
                throw new ManageabilityIllegalInputException("Certificate cannot be null or empty");
            }
            CommonName = certificateCommonName;
        }

        /// <summary>
        /// Constructs a MPS structure to be used with username and password authentication.
        /// </summary>
        /// <param name="address">Address of the Manageabilty Presence Server. This can either be a FQDN or a IP.</param>
        /// <param name="port">Port number of the Manageabilty Presence Server.</param>
        /// <param name="username">The username to authenticate with.</param>
        /// <param name="password">The password belonging to the username.</param>
        /// <param name="certificateCommonName">CommonName of the certificate.</param>
        public MPS(string address, ushort port, string username, string password, string certificateCommonName)
            : this()
        {
            Address = address;
            AddressFormat = GetAddressFormat(Address);
            Port = port;
            AuthenticationMethod = AuthenticationMethod.UserName_Password;
            Username = username;
            Password = password;
            CommonName = certificateCommonName;
        }

        /// <summary>
        /// Gets a code for the MPS address format.
        /// This will either be FQDN, IPv4 or IPv6.
        /// </summary>
        private static uint GetAddressFormat(string address)
        {
            if (Utils.Utils.ValidateIPv4(address))
            {
                return IPv4_FORMAT;
            }
            if (Utils.Utils.ValidateIPv6(address))
            {
                return IPv6_FORMAT;
            }
            if (Utils.Utils.ValidateFQDN(address))
            {
                return FQDN_FORMAT;
            }
            throw new ManageabilityIllegalInputException("MPS address should be a valid IP address or FQDN");
        }

        public bool Equals(MPS other)
        {
            // Two MPS values are equal when their addresses are equal. Port, credentials and
            // certificate are ignored.
            return Equals(other.Address, Address);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj.GetType() != typeof(MPS))
            {
                return false;
            }
            return Equals((MPS)obj);
        }

        public override int GetHashCode()
        {
            // default(MPS) has a null address and hashes to 0, which matches Equals treating two
            // null addresses as equal.
            if (Address == null)
            {
                return 0;
            }
            return Address.GetHashCode();
        }

        public static bool operator ==(MPS left, MPS right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(MPS left, MPS right)
        {
            return !left.Equals(right);
        }
    }
}
