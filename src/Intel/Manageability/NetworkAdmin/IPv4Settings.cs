/*
 * Value type holding static IPv4 settings: each public setter checks its string with
 * Utils.ValidateIPv4 and throws ManageabilityIllegalInputException on failure. Address and subnet
 * mask are mandatory, while the gateway and both DNS servers may be null. The five-argument
 * constructor builds on the two-argument one, then turns empty optional values into null and
 * finally checks that the gateway lies in the address's subnet.
 */
using Intel.Manageability.Exceptions;
using Intel.Manageability.Utils;
using System.Net;

namespace Intel.Manageability.NetworkAdmin
{
    /*IPv4 Settings*/
    public struct IPv4Settings
    {
        /// <summary>
        /// Nullable so an unset mode reads as null; only code inside the assembly can set it.
        /// </summary>
        private IPv4ConfigMode? iPv4ConfigMode;

        public IPv4ConfigMode? IPv4ConfigMode
        {
            get { return iPv4ConfigMode; }
            internal set { iPv4ConfigMode = value; }
        }

        /// <summary>
        /// Internal field lets code in the assembly store an address without going through the
        /// validating setter; the subnet mask field below is exposed the same way.
        /// </summary>
        internal string ipAddress;

        public string IPAddress
        {
            get { return ipAddress; }
            set
            {
                if (!Utils.Utils.ValidateIPv4(value))
                {
                    throw new ManageabilityIllegalInputException("IPAddress");
                }
                ipAddress = value;
            }
        }
        
        internal string subnetMask;

        public string SubnetMask
        {
            get { return subnetMask; }

            set
            {
                if (!Utils.Utils.ValidateIPv4(value))
                {
                    throw new ManageabilityIllegalInputException("The subnet mask is not valid");
                }
                subnetMask = value;
            }
        }

        private string primaryDNS;

        public string PrimaryDNS
        {
            get { return primaryDNS; }

            set
            {
                // Null skips validation and clears the server; any other string, including an
                // empty one, must pass ValidateIPv4.
                if (value != null && !Utils.Utils.ValidateIPv4(value))
                {
                    throw new ManageabilityIllegalInputException("The primary DNS is not valid");
                }
                primaryDNS = value;
            }
        }

        private string secondaryDNS;

        public string SecondaryDNS
        {
            get { return secondaryDNS; }
            set
            {
                if (value != null && !Utils.Utils.ValidateIPv4(value))
                {
                    throw new ManageabilityIllegalInputException("The secondary DNS is not valid");
                }
                secondaryDNS = value;
            }
        }

        private string defaultGateway;

        public string DefaultGateway
        {
            get { return defaultGateway; }

            set
            {
                if (value != null && !Utils.Utils.ValidateIPv4(value))
                {
                    throw new ManageabilityIllegalInputException("The default gateway is not valid");
                }
                defaultGateway = value;
            }
        }

        public IPv4Settings(string ipAddress, string subnetMask, string defaultGeteway, string primaryDNS,
            string secondaryDNS)
            : this(ipAddress, subnetMask)
        {
            // Empty strings become null here because the setters exempt only null from validation.
            if (string.IsNullOrEmpty(defaultGeteway))
            {
                DefaultGateway = null; //To clean up the field
            }
            else
            {
                DefaultGateway = defaultGeteway;
            }

            if (string.IsNullOrEmpty(primaryDNS))
            {
                PrimaryDNS = null; //To clean up the field
            }
            else
            {
                PrimaryDNS = primaryDNS;
            }

            if (string.IsNullOrEmpty(secondaryDNS))
            {
                SecondaryDNS = null; //To clean up the field
            }
            else
            {
                SecondaryDNS = secondaryDNS;
            }
            // Runs after the setters have validated each address on its own; the subnet check
            // parses the constructor arguments and is skipped when no gateway is given.
            if (!string.IsNullOrEmpty(defaultGeteway) &&
                !Utils.Utils.CheckIfSameSubnet(System.Net.IPAddress.Parse(ipAddress), System.Net.IPAddress.Parse(defaultGeteway),
                System.Net.IPAddress.Parse(subnetMask)))
            {
                throw new ManageabilityIllegalInputException(
                    "the IPAddress and the defaultGeteway is not in the same subnet");
            }
        }

        /// <summary>
        /// Both arguments are required and validated; this() zeroes the fields first so the setters
        /// may be called on the struct.
        /// </summary>
        public IPv4Settings(string ipAddress, string subnetMask)
            : this()
        {
            IPAddress = ipAddress;
            SubnetMask = subnetMask;
        }
    }
}
