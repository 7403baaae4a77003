/*
 * Converts System Defense policies and filters between the typed AMT CIM classes and the library's
 * own Policy, UserFilter and SystemFilter objects, in both directions. Reading starts at
 * FromAMTPolicyToPolicy, which turns each complex filter entry into a user filter through
 * FromAMTUserFilterToFilter; writing goes through FromFilterToAMTFilter, one filter and one
 * direction at a time. Small helpers do the field encodings the two sides share: policy handles,
 * hex IP strings, TCP flag arrays and link-technology codes. All members are static and no state
 * is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Management;

using Intel.Manageability.Cim.Typed;
using Intel.Manageability.SystemDefense;
using Intel.Manageability.Exceptions;
using System.Net;
using System.Collections.ObjectModel;
using Intel.Manageability.Cim;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    //this class convert from CIM types/values to HLAPI types/values 

    internal class SDConvertor
    {

        /// <summary>
        /// Prefix of every policy InstanceID; the number after it is the policy's handle, so the
        /// prefix must stay identical to what the device returns.
        /// </summary>
        private const string StringHandle = "Intel(r) AMT:Handle:";

        /// <summary>
        /// Ethernet link-technology codes that map to NetworkInterface.Wired and
        /// NetworkInterface.Wireless in both directions.
        /// </summary>
        private const int InterfaceWired = 2;
        private const int InterfaceWireless = 11;

        /// <summary>
        /// Exact names by which FromAMTSystemFilterToFilter recognizes the built-in system filters;
        /// matching is case-sensitive.
        /// </summary>
        private const string StringAntiSpoffingFilter = "Anti Spoofing Filter";
        private const string StringTXElseFilter = "TX Else Filter";
        private const string StringRXElseFilter = "RX Else Filter";

        /// <summary>
        /// Written into the identity properties of every outgoing filter object, which are required
        /// but carry no meaning here.
        /// </summary>
        private const string StringNotApplicable = "n/a"; 

        /// <summary>
        /// IP protocol numbers that decide whether an IP header filter is read as a TCPFilter or a
        /// UDPFilter, and that are written back for those types.
        /// </summary>
        private const byte ProtocolIDTCP = 6;
        private const byte ProtocolIDUDP = 17;

        /// <summary>
        /// The private constructor blocks instantiation; every member is static.
        /// </summary>
        private SDConvertor()
        {
        }

        /// <summary>
        /// Accepts only the wired and wireless codes; any other value, including zero, throws an
        /// internal error instead of returning a default.
        /// </summary>
        public static NetworkInterface FromEthernetLinkTechnologyToNetworkInterface(int linkTechnology)
        {
            if (linkTechnology == InterfaceWired)
            {
                return NetworkInterface.Wired;
            }
            else if (linkTechnology == InterfaceWireless)
            {
                return NetworkInterface.Wireless;
            }

            throw new ManageabilitySystemDefenseException(
                "Internal Error: Illegal linkTechnology " + linkTechnology, SDFailures.InternalError);
        }

        /// <summary>
        /// Each flag set in networkInterface adds one code, wired first; Wired|Wireless gives [2,
        /// 11], and a value with neither flag gives an empty collection.
        /// </summary>
        public static Collection<int> FromNetworkInterfaceToEthernetLinkTechnology(NetworkInterface networkInterface)
        {
            Collection<int> linkTechnology = new Collection<int>();
            if ((networkInterface & NetworkInterface.Wired) != 0)
            {
                linkTechnology.Add(InterfaceWired);
            }
            if ((networkInterface & NetworkInterface.Wireless) != 0)
            {
                linkTechnology.Add(InterfaceWireless);
            }

            return linkTechnology;
        }


        /// <summary>
        /// Bits are tested in a fixed order from FIN to NS, so SYN|ACK yields the AMT SYN value
        /// followed by the AMT ACK value, and TCPFlag.None yields an empty array.
        /// </summary>
        public static ushort[] FromTCPFlagToUshortArrray(TCPFlag flags)
        {
            List<ushort> arrayValue = new List<ushort>();

            if ((flags & TCPFlag.FIN) != 0)
            {
                arrayValue.Add((ushort)AMTTCPFlag.FIN);
            }
            if ((flags & TCPFlag.SYN) != 0)
            {
                arrayValue.Add((ushort)AMTTCPFlag.SYN);
            }
            if ((flags & TCPFlag.RST) != 0)
            {
                arrayValue.Add((ushort)AMTTCPFlag.RST);
            }
            if ((flags & TCPFlag.PUSH) != 0)
            {
                arrayValue.Add((ushort)AMTTCPFlag.PUSH);
            }
            if ((flags & TCPFlag.ACK) != 0)
            {
                arrayValue.Add((ushort)AMTTCPFlag.ACK);
            }
            if ((flags & TCPFlag.URG) != 0)
            {
                arrayValue.Add((ushort)AMTTCPFlag.URG);
            }
            if ((flags & TCPFlag.ECNE) != 0)
            {
                arrayValue.Add((ushort)AMTTCPFlag.ECNE);
            }
            if ((flags & TCPFlag.CWR) != 0)
            {
                arrayValue.Add((ushort)AMTTCPFlag.CWR);
            }
            if ((flags & TCPFlag.NS) != 0)
            {
                arrayValue.Add((ushort)AMTTCPFlag.NS);
            }

            return arrayValue.ToArray();
        }

        /// <summary>
        /// Reverses FromTCPFlagToUshortArrray by OR-ing each known value into the result, so order
        /// and duplicates do not matter. Values with no matching case are silently dropped, and an
        /// empty array gives TCPFlag.None.
        /// </summary>
        public static TCPFlag FromUshortArrraytoTCPFlag(ushort[] AMTTCPFlags)
        {
            TCPFlag flags = TCPFlag.None;


            foreach (ushort flag in AMTTCPFlags)
            {
                switch ((AMTTCPFlag)flag)
                {
                    case AMTTCPFlag.FIN:
                        flags |= TCPFlag.FIN;
                        break;
                    case AMTTCPFlag.SYN:
                        flags |= TCPFlag.SYN;
                        break;
                    case AMTTCPFlag.RST:
                        flags |= TCPFlag.RST;
                        break;
                    case AMTTCPFlag.PUSH:
                        flags |= TCPFlag.PUSH;
                        break;
                    case AMTTCPFlag.ACK:
                        flags |= TCPFlag.ACK;
                        break;
                    case AMTTCPFlag.URG:
                        flags |= TCPFlag.URG;
                        break;
                    case AMTTCPFlag.ECNE:
                        flags |= TCPFlag.ECNE;
                        break;
                    case AMTTCPFlag.CWR:
                        flags |= TCPFlag.CWR;
                        break;
                    case AMTTCPFlag.NS:
                        flags |= TCPFlag.NS;
                        break;
                }
            }

            return flags;
        }


        /// <summary>
        /// Drops as many leading characters as StringHandle has, without checking what they are,
        /// then parses the rest; StringHandle + "5" gives 5. A shorter string makes Remove throw,
        /// and a non-numeric tail makes Parse throw.
        /// </summary>
        public static uint FromPolicyInstanceIDStringToUint(string policyID)
        {
            return uint.Parse(policyID.Remove(0, StringHandle.Length));
        }

        /// <summary>
        /// Inverse of FromPolicyInstanceIDStringToUint, so the two round-trip any uint.
        /// </summary>
        public static string FromPolicyInstanceIDUintToString(uint policyID)
        {
            return StringHandle + policyID.ToString();
        }


        public static string FromIPAddressToIPString(IPAddress ipAddress)
        {
            string hexIPString = "";
            byte[] bytes = ipAddress.GetAddressBytes();

            for (int i=0; i<bytes.Length; i++)
            {
                hexIPString += bytes[i].ToString("x2");
            }

            return hexIPString;
        }

        /// <summary>
        /// Reads the string two hex characters at a time, so 8 characters give an IPv4 address and
        /// 32 give an IPv6 one. An odd trailing character is ignored, and any byte count other than
        /// 4 or 16 makes the IPAddress constructor throw.
        /// </summary>
        public static IPAddress FromIPStringToIPAddress(string ipString)
        {
            byte[] ipAddress = new byte[ipString.Length / 2];
            
            for (int i=0; i<ipString.Length/2; i++)
            {
                ipAddress[i] = Convert.ToByte(ipString.Substring(i*2, 2), 16);
            }
            return new IPAddress(ipAddress);
        }



        /// <summary>
        /// Builds a Policy from the AMT policy and its already fetched complex filters. The default
        /// Tx and Rx actions become the policy's Tx and Rx PolicyFilter objects, and anti-spoofing
        /// is Off when the device omits it.
        /// </summary>
        public static Policy FromAMTPolicyToPolicy(AMT_SystemDefensePolicy AMTPolicy, Collection<AMT_ComplexFilterEntryBase> filtersCollection, bool supportTimeout)
        {
            Policy policy = new Policy();
            policy.InstanceID= FromPolicyInstanceIDStringToUint(AMTPolicy.InstanceID);
            if (AMTPolicy.PolicyNameExist)
            {
                policy.Name = AMTPolicy.PolicyName;
            }
            policy.Precedence = AMTPolicy.PolicyPrecedence;

            policy.TxFilter = new PolicyFilter(AMTPolicy.TxDefaultCount, AMTPolicy.TxDefaultDrop, AMTPolicy.TxDefaultMatchEvent);
            policy.RxFilter = new PolicyFilter(AMTPolicy.RxDefaultCount, AMTPolicy.RxDefaultDrop, AMTPolicy.RxDefaultMatchEvent);
            if (AMTPolicy.AntiSpoofingSupportExist)
            {
                policy.antiSpoofingSupport = (Intel.Manageability.SystemDefense.AntiSpoofingSupport)AMTPolicy.AntiSpoofingSupport;
            }
            else
            {
                policy.antiSpoofingSupport = Intel.Manageability.SystemDefense.AntiSpoofingSupport.Off;
            }

            // Timeout stays 0 unless supportTimeout is set, so the device is queried only when the
            // caller says it supports timeouts. Any failure is rethrown as an AMT failure carrying
            // the policy name, which is null if the policy had none.
            uint timeout;
            try
            {
                timeout = 0;
                if (supportTimeout)
                {
                    AMTPolicy.GetTimeout(out timeout);
                }
                policy.Timeout = timeout;
            }
            catch (Exception ex)
            {
                throw new ManageabilitySystemDefenseException("Failed to get the timeout of policy " + policy.Name
                    + " : " + ex.Message, SDFailures.AMTFailure, policy.Name, ex);
            }


            // Filters are converted in the order given. A single unsupported filter type makes
            // FromAMTUserFilterToFilter throw, and the whole policy conversion fails with it.
            policy.Filters = new Collection<UserFilter>();
            foreach (AMT_ComplexFilterEntryBase AMTFilter in filtersCollection)
            {
                UserFilter filter = FromAMTUserFilterToFilter(AMTFilter);
                policy.Filters.Add(filter);
            }
            return policy;
        }

        /// <summary>
        /// IP header filters and 802.1 header filters are handled; any other subclass throws
        /// NotSupported.
        /// </summary>
        public static UserFilter FromAMTUserFilterToFilter(AMT_ComplexFilterEntryBase AMTFilter)
        {
            AMT_IPHeadersFilter ipFilter = AMTFilter as AMT_IPHeadersFilter;
            if (ipFilter != null)
            {
                IPFilter filter;
                // The filter type is chosen by the header protocol ID: 6 gives TCPFilter, 17 gives
                // UDPFilter, and any other value gives a ProtocolFilter that keeps the ID. Without
                // a protocol ID the result is a plain IPFilter.
                if (ipFilter.HdrProtocolIDExist)
                {
                    if (ipFilter.HdrProtocolID == ProtocolIDTCP)
                    {
                        filter = new TCPFilter();
                    }
                    else if (ipFilter.HdrProtocolID == ProtocolIDUDP)
                    {
                        filter = new UDPFilter();
                    }
                    else
                    {
                        filter = new ProtocolFilter();
                        ((ProtocolFilter)filter).ProtocolID = ipFilter.HdrProtocolID; 
                    }
                }
                else
                {
                    filter = new IPFilter();

                }

                if (AMTFilter.InstanceIDExist)
                {
                    // Unlike policy IDs, a filter InstanceID is parsed as a bare number without
                    // the handle prefix.
                    filter.InstanceID = uint.Parse(AMTFilter.InstanceID);
                }
                if (ipFilter.NameExist)
                {
                    filter.Name = ipFilter.Name;
                }

                // A rate-limit filter has FilterProfileData, so Profile is set to RateLimit and
                // EventsPerSecond is read here.
                if (ipFilter.FilterProfileDataExist)
                {
                    filter.Profile = FilterType.RateLimit;
                    filter.EventsPerSecond = ipFilter.FilterProfileData;
                }
                else
                {
                    // Without profile data, the numeric FilterProfile is cast straight to
                    // FilterType, so both enums must keep the same numbering.
                    filter.Profile = (FilterType)ipFilter.FilterProfile;
                }
                filter.Direction = (FilterDirection)ipFilter.FilterDirection;
                filter.CreateEvent = ipFilter.ActionEventOnMatch;
                if (ipFilter.HdrIPVersionExist)
                {
                    filter.IpVersion = (Intel.Manageability.SystemDefense.IPVersion)ipFilter.HdrIPVersion;
                }

                // A source address takes priority: if the device reports both a source and a
                // destination address, only the source address and mask are read.
                if (ipFilter.HdrSrcAddressExist)
                {
                    filter.IPHeaderAddress = HeaderIPAddress.Source;
                    filter.IPAddress = FromIPStringToIPAddress(ipFilter.HdrSrcAddress);
                    if (ipFilter.HdrSrcMaskExist)
                    {
                        filter.IPMask = FromIPStringToIPAddress(ipFilter.HdrSrcMask);
                    }
                }
                else if (ipFilter.HdrDestAddressExist)
                {
                    filter.IPHeaderAddress = HeaderIPAddress.Destination;
                    filter.IPAddress = FromIPStringToIPAddress(ipFilter.HdrDestAddress);
                    if (ipFilter.HdrDestMaskExist)
                    {
                        filter.IPMask = FromIPStringToIPAddress(ipFilter.HdrDestMask);
                    }
                }

                if (ipFilter.HdrProtocolIDExist)
                {
                    TransportLayerFilter transportLayerFilter = filter as TransportLayerFilter;
                    if (transportLayerFilter != null)
                    {
                        // Port ranges are matched in priority order. When both source and
                        // destination end ports exist, the filter is read as Both, with Port1 the
                        // source port and Port2 the destination port. This mirrors
                        // FromFilterToAMTFilter, which writes each Both port as a one-port range
                        // whose start equals its end.
                        if (ipFilter.HdrSrcPortEndExist && ipFilter.HdrDestPortEndExist)
                        {
                            transportLayerFilter.PortFilterExists = true;
                            transportLayerFilter.HeaderPortAddress = HeaderPortAddresses.Both;
                            transportLayerFilter.Port1 = ipFilter.HdrSrcPortEnd;
                            transportLayerFilter.Port2 = ipFilter.HdrDestPortEnd;
                        }
                        else if (ipFilter.HdrDestPortStartExist && ipFilter.HdrDestPortEndExist)
                        {
                            transportLayerFilter.PortFilterExists = true;
                            transportLayerFilter.HeaderPortAddress = HeaderPortAddresses.Destination;
                            transportLayerFilter.Port1 = ipFilter.HdrDestPortStart;
                            transportLayerFilter.Port2 = ipFilter.HdrDestPortEnd;
                        }
                        else if (ipFilter.HdrSrcPortStartExist && ipFilter.HdrSrcPortEndExist)
                        {
                            transportLayerFilter.PortFilterExists = true;
                            transportLayerFilter.HeaderPortAddress = HeaderPortAddresses.Source;
                            transportLayerFilter.Port1 = ipFilter.HdrSrcPortStart;
                            transportLayerFilter.Port2 = ipFilter.HdrSrcPortEnd;
                        }
                        else
                        {
                            // A transport filter that matches none of the port patterns is marked
                            // as having no port filter, so FromFilterToAMTFilter writes no ports
                            // for it.
                            transportLayerFilter.PortFilterExists = false;
                        }

                        filter = transportLayerFilter;
                    }

                    // TCP flag arrays are read only when the device reports them, and they are
                    // cast to TCPFilter on the assumption that the protocol ID chose the TCP type
                    // above.
                    if (ipFilter.TCPFlagsOnExist)
                    {
                        ((TCPFilter)filter).FlagsOn = FromUshortArrraytoTCPFlag(ipFilter.TCPFlagsOn);
                    }
                    if (ipFilter.TCPFlagsOffExist)
                    {
                        ((TCPFilter)filter).FlagsOff = FromUshortArrraytoTCPFlag(ipFilter.TCPFlagsOff);
                    }
                }

                return filter;
            }

            AMT_Hdr8021Filter ethernetFilter = AMTFilter as AMT_Hdr8021Filter;
            if (ethernetFilter != null)
            {
                // An 802.1 header filter carries only the common filter fields and the Ethernet
                // protocol ID; its InstanceID is parsed the same way as for IP filters.
                EthernetFilter filter = new EthernetFilter();
                if (AMTFilter.InstanceIDExist)
                {
                    filter.InstanceID = uint.Parse(AMTFilter.InstanceID);
                }
                if (ethernetFilter.NameExist)
                {
                    filter.Name = ethernetFilter.Name;
                }

                if (ethernetFilter.FilterProfileDataExist)
                {
                    filter.Profile = FilterType.RateLimit;
                    filter.EventsPerSecond = ethernetFilter.FilterProfileData;
                }
                else
                {
                    filter.Profile = (FilterType)ethernetFilter.FilterProfile;
                }
                filter.Direction = (FilterDirection)ethernetFilter.FilterDirection;
                filter.CreateEvent = ethernetFilter.ActionEventOnMatch;
                filter.ProtocolID = ethernetFilter.HdrProtocolID8021;

                return filter;

            }

            throw new ManageabilitySystemDefenseException(AMTFilter.GetType().Name + " does not supported", SDFailures.NotSupported);
        }

        /// <summary>
        /// Recognizes the three built-in filters by exact name, and builds their settings from the
        /// owning policy rather than from the filter object. A nameless filter or any other name
        /// throws NotSupported.
        /// </summary>
        public static SystemFilter FromAMTSystemFilterToFilter(AMT_NetworkFilter AMTFilter, AMT_SystemDefensePolicy AMTPolicy)
        {

            if (AMTFilter.NameExist)
            {
              
                if (string.Compare(AMTFilter.Name, StringAntiSpoffingFilter) == 0)
                {
                    AntiSpoofingFilter filter = new AntiSpoofingFilter(AMTFilter.Name);
                    filter.AntiSpoofSupport = (Intel.Manageability.SystemDefense.AntiSpoofingSupport)AMTPolicy.AntiSpoofingSupport;
                    return filter;
                }
                else if (string.Compare(AMTFilter.Name, StringTXElseFilter) == 0)
                {
                    // The Tx and Rx default filters take their count, drop and event settings from
                    // the policy's Tx or Rx defaults, and get a fixed Outgoing or Incoming
                    // direction.
                    DefaultPolicyFilter filter = new DefaultPolicyFilter(AMTFilter.Name);
                    filter.Filter = new PolicyFilter(AMTPolicy.TxDefaultCount, AMTPolicy.TxDefaultDrop, AMTPolicy.TxDefaultMatchEvent);
                    filter.Direction = FilterDirection.Outgoing;
                    return filter;
                }
                else if (string.Compare(AMTFilter.Name, StringRXElseFilter) == 0)
                {
                    DefaultPolicyFilter filter = new DefaultPolicyFilter(AMTFilter.Name);
                    filter.Filter = new PolicyFilter(AMTPolicy.RxDefaultCount, AMTPolicy.RxDefaultDrop, AMTPolicy.RxDefaultMatchEvent);
                    filter.Direction = FilterDirection.Incoming;
                    return filter;
                }
                else
                {
                    throw new ManageabilitySystemDefenseException(AMTFilter.GetType().Name 
                        + " " + AMTFilter.Name + " does not supported", SDFailures.NotSupported);
                }
            }
            
            throw new ManageabilitySystemDefenseException(AMTFilter.GetType().Name + " does not supported", SDFailures.NotSupported);
        }

        /// <summary>
        /// Builds a new device object from a user filter for creation. The caller must first split
        /// FilterDirection.Both into separate Incoming and Outgoing filters, because one AMT filter
        /// holds a single direction.
        /// </summary>
        public static AMT_ComplexFilterEntryBase FromFilterToAMTFilter(UserFilter filter)
        {
            if (filter.Direction == FilterDirection.Both)
            {
                throw new ManageabilitySystemDefenseException("Internal error - Need to split FilterDirection.Both before calling me", SDFailures.InternalError); 
            }

            IPFilter ipFilter = filter as IPFilter;
            if (ipFilter != null)
            {
                AMT_IPHeadersFilter AMTFilter = new AMT_IPHeadersFilter();
                AMTFilter.Name = filter.Name;
                // FilterProfile is always written, but FilterProfileData only for rate-limit
                // filters, so reading it back through FromAMTUserFilterToFilter restores the
                // RateLimit profile.
                AMTFilter.FilterProfile = (ushort)filter.Profile;
                if (filter.Profile == FilterType.RateLimit)
                {
                    AMTFilter.FilterProfileData = filter.EventsPerSecond;
                }
                AMTFilter.FilterDirection = (ushort)filter.Direction;
                AMTFilter.ActionEventOnMatch = filter.CreateEvent;
                AMTFilter.HdrIPVersion = (byte)ipFilter.IpVersion;
                // The address is encoded, and the mask too when one is set.
                if (ipFilter.IPAddress != null)
                {
                    // Any IPHeaderAddress other than Source is written as a destination address.
                    if (ipFilter.IPHeaderAddress == HeaderIPAddress.Source)
                    {
                        AMTFilter.HdrSrcAddress = FromIPAddressToIPString(ipFilter.IPAddress);
                        if (ipFilter.IPMask != null)
                        {
                            AMTFilter.HdrSrcMask = FromIPAddressToIPString(ipFilter.IPMask);
                        }
                    }
                    else
                    {
                        AMTFilter.HdrDestAddress = FromIPAddressToIPString(ipFilter.IPAddress);
                        if (ipFilter.IPMask != null)
                        {
                            AMTFilter.HdrDestMask = FromIPAddressToIPString(ipFilter.IPMask);
                        }
                    }
                }

                // A ProtocolFilter writes only its protocol ID and no ports or TCP flags.
                ProtocolFilter protocolFilter = ipFilter as ProtocolFilter;
                if (protocolFilter != null)
                {
                    AMTFilter.HdrProtocolID = protocolFilter.ProtocolID;
                }
                else
                {
                    TransportLayerFilter transportLayerFilter = ipFilter as TransportLayerFilter;
                    if (transportLayerFilter != null && transportLayerFilter.PortFilterExists)
                    {
                        // Ranges copy Port1 to the start and Port2 to the end. For Both, Port1=80
                        // and Port2=1024 give source 80–80 and destination 1024–1024, which the
                        // reader turns back into Port1=80 and Port2=1024.
                        if (transportLayerFilter.HeaderPortAddress == HeaderPortAddresses.Source)
                        {
                            AMTFilter.HdrSrcPortStart = (ushort)transportLayerFilter.Port1;
                            AMTFilter.HdrSrcPortEnd = (ushort)transportLayerFilter.Port2;
                        }
                        else if (transportLayerFilter.HeaderPortAddress == HeaderPortAddresses.Destination)
                        {
                            AMTFilter.HdrDestPortStart = (ushort)transportLayerFilter.Port1;
                            AMTFilter.HdrDestPortEnd = (ushort)transportLayerFilter.Port2;
                        }
                        else //HeaderPortAddress.Both
                        {
                            AMTFilter.HdrSrcPortStart = (ushort)transportLayerFilter.Port1;
                            AMTFilter.HdrSrcPortEnd = (ushort)transportLayerFilter.Port1;

                            AMTFilter.HdrDestPortStart = (ushort)transportLayerFilter.Port2;
                            AMTFilter.HdrDestPortEnd = (ushort)transportLayerFilter.Port2;

                        }
                    }

                    // The protocol ID is set only for TCP and UDP filters, so a plain IPFilter is
                    // written without one and is read back as an IPFilter.
                    TCPFilter tcpFilter = ipFilter as TCPFilter;
                    if (tcpFilter != null)
                    {
                        AMTFilter.HdrProtocolID = ProtocolIDTCP;
                        AMTFilter.TCPFlagsOff = FromTCPFlagToUshortArrray(tcpFilter.FlagsOff);
                        AMTFilter.TCPFlagsOn = FromTCPFlagToUshortArrray(tcpFilter.FlagsOn);
                    }
                    else if (ipFilter is UDPFilter)
                    {
                        AMTFilter.HdrProtocolID = ProtocolIDUDP;
                    }
                }
                // The identity properties get fixed values and InstanceID gets "0".
                AMTFilter.ElementName = StringNotApplicable;
                AMTFilter.InstanceID = "0";
                AMTFilter.SystemCreationClassName = StringNotApplicable;
                AMTFilter.CreationClassName = StringNotApplicable;
                AMTFilter.SystemName = StringNotApplicable;  
                return AMTFilter;
            }

            EthernetFilter ethernetFilter = filter as EthernetFilter;
            if (ethernetFilter != null)
            {
                // The 802.1 branch writes the same common fields as the IP branch, plus the
                // Ethernet protocol ID.
                AMT_Hdr8021Filter AMTFilter = new AMT_Hdr8021Filter();
                AMTFilter.Name = filter.Name;
                AMTFilter.FilterProfile = (ushort)filter.Profile;
                if (filter.Profile == FilterType.RateLimit)
                {
                    AMTFilter.FilterProfileData = filter.EventsPerSecond;
                }
                AMTFilter.FilterDirection = (ushort)filter.Direction;
                AMTFilter.ActionEventOnMatch = filter.CreateEvent;
                AMTFilter.HdrProtocolID8021 = ethernetFilter.ProtocolID;
                AMTFilter.ElementName = StringNotApplicable;
                AMTFilter.InstanceID = "0";
                AMTFilter.SystemCreationClassName = StringNotApplicable;
                AMTFilter.CreationClassName = StringNotApplicable;
                AMTFilter.SystemName = StringNotApplicable;  
                return AMTFilter;

            }

            // Any filter that is neither an IPFilter nor an EthernetFilter is rejected as not
            // supported.
            throw new ManageabilitySystemDefenseException(filter.GetType().Name + " does not supported", SDFailures.NotSupported);
        }

        /// <summary>
        /// Splits a combined flag value into single-flag entries in the order Wired, Wireless,
        /// Reserved, so callers can act per interface; Wired|Wireless gives two entries, and no
        /// flags gives an empty collection.
        /// </summary>
        public static Collection<NetworkInterface> SplitNetworkInterface(NetworkInterface networkInterface)
        {
            Collection<NetworkInterface> networkInterfaces = new Collection<NetworkInterface>();
            if ((networkInterface & NetworkInterface.Wired) != 0)
            {
                networkInterfaces.Add(NetworkInterface.Wired);
            }
            if ((networkInterface & NetworkInterface.Wireless) != 0)
            {
                networkInterfaces.Add(NetworkInterface.Wireless);
            }
            if ((networkInterface & NetworkInterface.Reserved) != 0)
            {
                networkInterfaces.Add(NetworkInterface.Reserved);
            }
            return networkInterfaces;
        }
    }
}
