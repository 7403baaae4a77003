/*
 * Value types for IPv6 configuration of wired and wireless interfaces. Caller-settable properties
 * validate on assignment and throw ManageabilityIllegalInputException, while the Current*
 * properties and AddressInfo members have internal setters, so only code in this assembly fills
 * those reported values. Wired settings carry an address, DNS servers and a default router;
 * wireless settings carry only the interface ID choice. Both constructors reject a Manual
 * interface ID type without a manual ID before assigning anything.
 */
using System.Collections.Generic;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.NetworkAdmin
{
    /// <summary>
    /// One reported address with its type and state; its properties are read-only outside the
    /// assembly.
    /// </summary>
    public struct AddressInfo
    {
        public string IPAddress { get; internal set; }

        public IPv6Type IPv6Type { get; internal set; }

        public IPv6State IPv6State { get; internal set; }
    }

    public struct WiredIPv6Settings
    {
        private InterfaceIDType interfaceIDType;

        /// <summary>
        /// Setting Manual here after construction is not checked against ManualInterfaceID; only
        /// the constructors enforce that pairing.
        /// </summary>
        public InterfaceIDType InterfaceIDType
        {
            get { return interfaceIDType; }
            set
            {
                interfaceIDType = value;
            }
        }

        private string manualInterfaceID;

        public string ManualInterfaceID
        {
            get { return manualInterfaceID; }
            set
            {
                // Accepts only strings of exactly 16 characters other than sixteen zeros; a
                // 15-character string or "0000000000000000" throws.
                if (value.Length != 16)
                {
                    throw new ManageabilityIllegalInputException("ManualInterfaceID length must be 16 characters");
                }
                if (value.CompareTo("0000000000000000") == 0)
                {
                    throw new ManageabilityIllegalInputException("ManualInterfaceID can't be equal to '0000000000000000'");
                }
                manualInterfaceID = value;
            }
        }

        private string ipAddress;

        public string IPAddress
        {
            get { return ipAddress; }

            set
            {
                // The address is required: unlike the DNS and router setters, null is not exempted
                // from ValidateIPv6.
                if (!Utils.Utils.ValidateIPv6(value))
                {
                    throw new ManageabilityIllegalInputException("The IP address is not valid");
                }
                ipAddress = value;
            }
        }

        private string primaryDNS;

        public string PrimaryDNS
        {
            get { return primaryDNS; }
            set
            {
                // Null bypasses validation; the constructor instead stores "::" for a missing
                // server, so values built that way are never null.
                if (value != null && !Utils.Utils.ValidateIPv6(value))
                {
                    throw new ManageabilityIllegalInputException("The primaryDNS is not valid");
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
                if (value != null && !Utils.Utils.ValidateIPv6(value))
                {
                    throw new ManageabilityIllegalInputException("The secondaryDNS is not valid");
                }
                secondaryDNS= value;
            }
        }

        private string defaultRouter;

        public string DefaultRouter
        {
            get { return defaultRouter; }
            set
            {
                if (value != null && !Utils.Utils.ValidateIPv6(value))
                {
                    throw new ManageabilityIllegalInputException("The defaultRouter is not valid");
                }
                defaultRouter = value;
            }
        }

        /// <summary>
        /// Reported value rather than a configured one; it is set only inside the assembly and has
        /// no validation.
        /// </summary>
        private string currentPrimaryDNS;

        public string CurrentPrimaryDNS
        {
            get { return currentPrimaryDNS; }

            internal set
            {
                currentPrimaryDNS = value;
            }
        }

        private string currentSecondaryDNS;

        public string CurrentSecondaryDNS
        {
            get { return currentSecondaryDNS; }

            internal set
            {
                currentSecondaryDNS = value;
            }
        }

        private string currentDefaultRouter;

        public string CurrentDefaultRouter
        {
            get { return currentDefaultRouter; }

            internal set
            {
                currentDefaultRouter = value;
            }
        }

        /// <summary>
        /// Null until code inside the assembly assigns it; the getter returns the stored list
        /// reference, so changes to its contents are seen by every copy of the struct.
        /// </summary>
        private List<AddressInfo> currentAddressInfo;

        public List<AddressInfo> CurrentAddressInfo
        {
            get { return currentAddressInfo; }

            internal set
            {
                currentAddressInfo = value;
            }
        }

        /// <summary>
        /// Passes string.Empty as the manual ID, so this overload throws when interfaceIDType is
        /// Manual.
        /// </summary>
        public WiredIPv6Settings(InterfaceIDType interfaceIDType, string ipv6Address, string primaryNDS, string secondaryDNS, string defaultRouter)
            : this(interfaceIDType, string.Empty, ipv6Address, primaryNDS, secondaryDNS, defaultRouter)
        {
        }

        public WiredIPv6Settings(InterfaceIDType interfaceIDType, string manualInterfaceID, string ipv6Address, string primaryNDS, string secondaryDNS, string defaultRouter)
            : this()
        {
            // Checked before any assignment so a Manual type never ends up without an ID.
            if (interfaceIDType == InterfaceIDType.Manual && string.IsNullOrEmpty(manualInterfaceID))
            {
                throw new ManageabilityIllegalInputException("If the InterfaceIDType is equal to Manual, the ManualInterfaceID must be set with a valid value");
            }
            IPAddress = ipv6Address;
            InterfaceIDType = interfaceIDType;

            // Missing router and DNS values become "::", the IPv6 unspecified address, and still
            // go through the setter validation.
            if (string.IsNullOrEmpty(defaultRouter))
            {
                DefaultRouter = "::";
            }
            else
            {
                DefaultRouter = defaultRouter;
            }

            if (string.IsNullOrEmpty(primaryNDS))
            {
                PrimaryDNS = "::";
            }
            else
            {
                PrimaryDNS = primaryNDS;
            }

            if (string.IsNullOrEmpty(secondaryDNS))
            {
                SecondaryDNS = "::";
            }
            else
            {
                SecondaryDNS = secondaryDNS;
            }

            // Empty leaves the field null; a given ID is stored and validated even when the type
            // is not Manual.
            if (!string.IsNullOrEmpty(manualInterfaceID))
            {
                ManualInterfaceID = manualInterfaceID;
            }
        }
    }

    /// <summary>
    /// Same interface ID rules as the wired type, but the interface ID is the only configurable
    /// value; addresses, DNS servers and router are reported values set internally.
    /// </summary>
    public struct WirelessIPv6Settings
    {
        private InterfaceIDType interfaceIDType;

        public InterfaceIDType InterfaceIDType
        {
            get { return interfaceIDType; }
            set { interfaceIDType = value; }
        }

        private string manualInterfaceID;

        public string ManualInterfaceID
        {
            get { return manualInterfaceID; }
            set
            {
                // Same rule as the wired setter: exactly 16 characters and not all zeros.
                if (value.Length != 16)
                {
                    throw new ManageabilityIllegalInputException("ManualInterfaceID length must be 16 characters");
                }
                if (value.CompareTo("0000000000000000") == 0)
                {
                    throw new ManageabilityIllegalInputException("ManualInterfaceID can't be equal to '0000000000000000'");
                }
                manualInterfaceID = value;
            }
        }

        private string currentPrimaryDNS;

        public string CurrentPrimaryDNS
        {
            get { return currentPrimaryDNS; }

            internal set
            {
                currentPrimaryDNS = value;
            }
        }

        private string currentSecondaryDNS;

        public string CurrentSecondaryDNS
        {
            get { return currentSecondaryDNS; }

            internal set
            {
                currentSecondaryDNS = value;
            }
        }

        private string currentDefaultRouter;

        public string CurrentDefaultRouter
        {
            get { return currentDefaultRouter; }

            internal set
            {
                currentDefaultRouter = value;
            }
        }

        private List<AddressInfo> currentAddressInfo;

        public List<AddressInfo> CurrentAddressInfo
        {
            get { return currentAddressInfo; }

            internal set
            {
                currentAddressInfo = value;
            }
        }

        /// <summary>
        /// Supplies an empty manual ID, so a Manual type throws, while other types leave
        /// ManualInterfaceID null.
        /// </summary>
        public WirelessIPv6Settings(InterfaceIDType interfaceIDType)
            : this(interfaceIDType, string.Empty)
        { }

        public WirelessIPv6Settings(InterfaceIDType interfaceIDType, string manualInterfaceID)
            : this()
        {
            if (interfaceIDType == InterfaceIDType.Manual && string.IsNullOrEmpty(manualInterfaceID))
            {
                throw new ManageabilityIllegalInputException("If the InterfaceIDType is equal to Manual, the ManualInterfaceID must be set with a valid value");
            }
            // Assigned only after the Manual check passes; the manual ID below goes through its
            // setter only when non-empty.
            InterfaceIDType = interfaceIDType;

            if (!string.IsNullOrEmpty(manualInterfaceID))
            {
                ManualInterfaceID = manualInterfaceID;
            }
        }
    }
}
