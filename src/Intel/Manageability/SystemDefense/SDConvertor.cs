/*
 * Translates between the AMT system defense objects read over WS-MAN and the library's own filter,
 * policy and interface types, in both directions. Every member is static and the class holds no
 * state beyond its constants. FromAMTPolicyToPolicy is the widest path: it decodes the policy
 * handle string, reads the default RX and TX actions, optionally asks the device for the timeout
 * through GetTimeout, and then converts each user filter with FromAMTUserFilterToFilter. That
 * converter in turn relies on FromIPStringToIPAddress for addresses and on
 * FromUshortArrraytoTCPFlag for TCP flag lists. The remaining helpers map flag enums to lists of
 * codes and back, and map policy IDs and IP addresses to and from their WS-MAN string forms.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Collections.ObjectModel;
using System.Text;

using Intel.Management.Wsman;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// A class containing tools for converting between AMT system defense concepts and HLAPI system defense concepts. 
    /// </summary>
    internal class SDConvertor
    {
        /// <summary>
        /// The two filter class names are compared exactly with the CreationClassName property to
        /// choose a filter family. StringHandle is the prefix of a policy InstanceID, and the three
        /// filter names are matched exactly against a network filter's Name to pick a system filter
        /// type.
        /// </summary>
        private const string StringEthernetFilter = "AMT_Hdr8021Filter";
        private const string StringIPFilter = "AMT_IPHeadersFilter";
        private const string StringHandle = "Intel(r) AMT:Handle:";
        private const int InterfaceWired = 2;
        private const int InterfaceWireless = 11;
        private const string StringAntiSpoffingFilter = "Anti Spoofing Filter";
        private const string StringTXElseFilter = "TX Else Filter";
        private const string StringRXElseFilter = "RX Else Filter";

        /// <summary>
        /// Splits a <see cref="NetworkInterface"/> into a collection containing each of the <see cref="NetworkInterface"/> types
        /// represented by this object.
        /// </summary>
        /// <param name="networkInterface">
        /// The <see cref="NetworkInterface"/> to split.
        /// </param>
        /// <returns>
        /// A collection containing each of the <see cref="NetworkInterface"/> types represrented in the input <see cref="NetworkInterface"/> object.
        /// </returns>
        public static Collection<NetworkInterface> SplitNetworkInterface(NetworkInterface networkInterface)
        {
           
            // The bits are tested one at a time in a fixed order, so each set flag becomes one
            // entry. For example, Wired|Wireless yields [Wired, Wireless], and a value with none
            // of the three bits set yields an empty collection.
            Collection<NetworkInterface> networkInterfaceCollection = new Collection<NetworkInterface>();
           
            if ((networkInterface & NetworkInterface.Wired) != 0)
            {
                networkInterfaceCollection.Add(NetworkInterface.Wired);
            }
            if ((networkInterface & NetworkInterface.Wireless) != 0)
            {
                networkInterfaceCollection.Add(NetworkInterface.Wireless);
            }
            if ((networkInterface & NetworkInterface.Reserved) != 0)
            {
                networkInterfaceCollection.Add(NetworkInterface.Reserved);
            }
            return networkInterfaceCollection;
        }

        /// <summary>
        /// Convert a AMT user filter to a HLAPI filter
        /// </summary> 
        /// <param name="AMTFilter">The AMT filter</param>  
        /// <returns>The equivalent filter</returns>
        public static UserFilter FromAMTUserFilterToFilter(IManagedInstance AMTFilter)
        {

            //Check filter type
            if (AMTFilter.GetProperty("CreationClassName").ToString().CompareTo(StringIPFilter) == 0)
            {

                // The concrete type is chosen from HdrProtocolID. A value of 0x06 gives a
                // TCPFilter and 0x11 gives a UDPFilter. Any other present value gives a
                // ProtocolFilter that keeps the ID, and an absent value gives a plain IPFilter.
                // byte.Parse throws if the text is not a number from 0 to 255.
                IPFilter filter;
                //Create Filter
                if ((AMTFilter.GetProperty("HdrProtocolID").IsNull == false) &&
                    (byte.Parse(AMTFilter.GetProperty("HdrProtocolID").ToString()) == 0x06)
                   )
                {
                    //TCP Filter
                    filter = new TCPFilter();
                }
                else
                    if ((AMTFilter.GetProperty("HdrProtocolID").IsNull == false) &&
                    (byte.Parse(AMTFilter.GetProperty("HdrProtocolID").ToString()) == 0x11))
                {
                    //UDP Fitler
                    filter = new UDPFilter();
                }
                else
                    if (AMTFilter.GetProperty("HdrProtocolID").IsNull == false)
                {
                    //General HLAPI IPFilter
                    filter = new ProtocolFilter();

                    (filter as ProtocolFilter).ProtocolID = byte.Parse(AMTFilter.GetProperty("HdrProtocolID").ToString());
                }
                else
                //Any other AMT filter is a IPFilter unless it support filters over the other protocols,a null field is a IPFilter
                {
                    filter = new IPFilter();
                }

                // InstanceID, Name and FilterProfileData are optional. Each is copied only when
                // present, and otherwise the property on the new filter is left untouched.
                if (AMTFilter.GetProperty("InstanceID").IsNull == false)
                {
                    filter.InstanceID = UInt32.Parse(AMTFilter.GetProperty("InstanceID").ToString());
                }
                if (AMTFilter.GetProperty("Name").IsNull == false)
                {
                    filter.Name = AMTFilter.GetProperty("Name").ToString();
                }
                // A rate-limit filter also carries its rate in FilterProfileData. The profile must
                // be present or the parse throws.
                if (AMTFilter.GetProperty("FilterProfileData").IsNull == false)
                {
                    filter.EventsPerSecond = UInt32.Parse(AMTFilter.GetProperty("FilterProfileData").ToString());
                }
                // FilterProfile, FilterDirection and ActionEventOnMatch are parsed with no IsNull
                // check, unlike the optional fields, so the instance must carry all three. The two
                // numbers are cast straight to the enums.
                filter.Profile = (FilterType)(UInt32.Parse(AMTFilter.GetProperty("FilterProfile").ToString()));

                filter.Direction = (FilterDirection)(UInt32.Parse(AMTFilter.GetProperty("FilterDirection").ToString()));
                filter.CreateEvent = Boolean.Parse(AMTFilter.GetProperty("ActionEventOnMatch").ToString());

                // HdrIPVersion is optional. It is cast to IPVersion only when present.
                if (AMTFilter.GetProperty("HdrIPVersion").IsNull == false)
                {
                    filter.IpVersion = (IPVersion)(UInt32.Parse(AMTFilter.GetProperty("HdrIPVersion").ToString()));
                }

                // The source address is checked first. When both a source and a destination
                // address are set, only the source address and its mask are read. When neither is
                // set, no address is stored. Masks are read only alongside their own address.
                if (AMTFilter.GetProperty("HdrSrcAddress").IsNull == false)
                {
                    filter.IPHeaderAddress = HeaderIPAddress.Source;
                    filter.IPAddress = FromIPStringToIPAddress(AMTFilter.GetProperty("HdrSrcAddress").ToString());
                    if (AMTFilter.GetProperty("HdrSrcMask").IsNull == false)
                    {
                        filter.IPMask = FromIPStringToIPAddress(AMTFilter.GetProperty("HdrSrcMask").ToString());
                    }
                }
                else if (AMTFilter.GetProperty("HdrDestAddress").IsNull == false)
                {
                    filter.IPHeaderAddress = HeaderIPAddress.Destination;
                    filter.IPAddress = FromIPStringToIPAddress(AMTFilter.GetProperty("HdrDestAddress").ToString());
                    if (AMTFilter.GetProperty("HdrDestMask").IsNull == false)
                    {
                        filter.IPMask = FromIPStringToIPAddress(AMTFilter.GetProperty("HdrDestMask").ToString());
                    }
                }

                // Port and flag data are read only when a protocol ID exists. The as cast gives
                // null for a filter that is not a TransportLayerFilter, so such a filter skips the
                // port block.
                if (AMTFilter.GetProperty("HdrProtocolID").IsNull == false)
                {
                    TransportLayerFilter transportLayerFilter = filter as TransportLayerFilter;
                    if (transportLayerFilter != null)
                    {
                        // The port cases are tried in order: both end ports, then the destination
                        // start and end, then the source start and end. With both ends set, Port1
                        // takes the source end and Port2 the destination end. If no pair matches,
                        // PortFilterExists is cleared.
                        if (AMTFilter.GetProperty("HdrSrcPortEnd").IsNull == false &&
                            AMTFilter.GetProperty("HdrDestPortEnd").IsNull == false
                           )
                        {
                            transportLayerFilter.PortFilterExists = true;
                            transportLayerFilter.HeaderPortAddress = HeaderPortAddresses.Both;
                            transportLayerFilter.Port1 = Int32.Parse(AMTFilter.GetProperty("HdrSrcPortEnd").ToString());
                            transportLayerFilter.Port2 = Int32.Parse(AMTFilter.GetProperty("HdrDestPortEnd").ToString());
                        }
                        else if (AMTFilter.GetProperty("HdrDestPortStart").IsNull == false &&
                                  AMTFilter.GetProperty("HdrDestPortEnd").IsNull == false
                                )
                        {
                            transportLayerFilter.PortFilterExists = true;
                            transportLayerFilter.HeaderPortAddress = HeaderPortAddresses.Destination;
                            transportLayerFilter.Port1 = Int32.Parse(AMTFilter.GetProperty("HdrDestPortStart").ToString());
                            transportLayerFilter.Port2 = Int32.Parse(AMTFilter.GetProperty("HdrDestPortEnd").ToString());
                        }
                        else if (AMTFilter.GetProperty("HdrSrcPortStart").IsNull == false &&
                                 AMTFilter.GetProperty("HdrSrcPortEnd").IsNull == false
                                )
                        {
                            transportLayerFilter.PortFilterExists = true;
                            transportLayerFilter.HeaderPortAddress = HeaderPortAddresses.Source;
                            transportLayerFilter.Port1 = Int32.Parse(AMTFilter.GetProperty("HdrSrcPortStart").ToString());
                            transportLayerFilter.Port2 = Int32.Parse(AMTFilter.GetProperty("HdrSrcPortEnd").ToString());
                        }
                        else
                        {
                            transportLayerFilter.PortFilterExists = false;
                        }
                        filter = transportLayerFilter;
                    }
                    // TCPFlagsOn and TCPFlagsOff are each decoded into a TCPFlag set, but only
                    // when the property is present.
                    if (AMTFilter.GetProperty("TCPFlagsOn").IsNull == false)
                    {
                        (filter as TCPFilter).FlagsOn = FromUshortArrraytoTCPFlag(AMTFilter.GetProperty("TCPFlagsOn"));
                    }

                    if (AMTFilter.GetProperty("TCPFlagsOff").IsNull == false)
                    {
                        (filter as TCPFilter).FlagsOff = FromUshortArrraytoTCPFlag(AMTFilter.GetProperty("TCPFlagsOff"));
                    }
                }

                // The returned object's runtime type reflects the protocol branch taken above,
                // even though it is returned as a UserFilter.
                return filter;
            }
            else if (AMTFilter.GetProperty("CreationClassName").ToString().CompareTo(StringEthernetFilter) == 0)
            {
                // An Ethernet filter reads the same common fields as the IP branch, with the same
                // optional and required rules.
                EthernetFilter mFilter = new EthernetFilter();

                if (AMTFilter.GetProperty("InstanceID").IsNull == false)
                {
                    mFilter.InstanceID = UInt32.Parse(AMTFilter.GetProperty("InstanceID").ToString());
                }
                if (AMTFilter.GetProperty("Name").IsNull == false)
                {
                    mFilter.Name = AMTFilter.GetProperty("Name").ToString();
                }
                if (AMTFilter.GetProperty("FilterProfileData").IsNull == false)
                {
                    mFilter.EventsPerSecond = UInt32.Parse(AMTFilter.GetProperty("FilterProfileData").ToString());
                }
                mFilter.Profile = (FilterType)(UInt32.Parse(AMTFilter.GetProperty("FilterProfile").ToString()));

                mFilter.Direction = (FilterDirection)(UInt32.Parse(AMTFilter.GetProperty("FilterDirection").ToString()));
                mFilter.CreateEvent = Boolean.Parse(AMTFilter.GetProperty("ActionEventOnMatch").ToString());

                // The 802.1 protocol ID is parsed as a 16-bit value with no IsNull check, so it
                // must be present.
                mFilter.ProtocolID = UInt16.Parse(AMTFilter.GetProperty("HdrProtocolID8021").ToString());

                return mFilter;
            }
            else
            {
                // Any CreationClassName other than the two known filter classes is rejected with
                // NotSupported, and the class name goes into the message.
                throw new ManageabilitySystemDefenseException(
                    AMTFilter.GetProperty("CreationClassName").ToString() + " does not supported", "FromAMTUserFilterToFilter", "", SDFailures.NotSupported);
            }
        }

        /// <summary>
        /// Converts an <see cref="EthernetLinkTechnology"/> into the approprate <see cref="NetworkInterface"/> string.
        /// </summary>
        /// <param name="linkTechnology">
        /// The <see cref="EthernetLinkTechnology"/> to convert.
        /// </param>
        /// <returns>
        /// The appropriate string representation of the <see cref="NetworkInterface"/>.
        /// </returns>
        public static NetworkInterface FromEthernetLinkTechnologyToNetworkInterface(int linkTechnology)
        {
            // Only the two known link technology codes map back, and each maps to a single
            // interface. Any other code throws an InternalError.
            if (linkTechnology == InterfaceWired)
            {
                return NetworkInterface.Wired;
            }
            else if (linkTechnology == InterfaceWireless)
            {
                return NetworkInterface.Wireless;
            }
            else
            {
                throw new ManageabilitySystemDefenseException(
                    "Internal Error: Illegal linkTechnology " + linkTechnology.ToString(), "FromEthernetLinkTechnologyToNetworkInterface", "", SDFailures.InternalError);
            }
        }

        /// <summary>
        /// Convert a networkInterface to a LinkTechnology array
        /// </summary>
        /// <param name="networkInterface">
        /// The network interface(s) to convert <paramref name="networkInterface"/>.
        /// </param>
        /// <returns>
        /// An array that represents the network interface types (<value>EthernetLinkTechnology</value>)
        /// </returns>
        public static Collection<int> FromNetworkInterfaceToEthernetLinkTechnology(NetworkInterface networkInterface)
        {
            // This is the reverse of the mapping above, done per bit. Wired|Wireless gives
            // [InterfaceWired, InterfaceWireless]. The Reserved bit has no code, so it adds
            // nothing. An input with no known bits returns an empty collection.
            Collection<int> result = new Collection<int>();
            if ((networkInterface & NetworkInterface.Wired) != 0)
            {
                result.Add(InterfaceWired);
            }
            if ((networkInterface & NetworkInterface.Wireless) != 0)
            {
                result.Add(InterfaceWireless);
            }
            return result;
        }

        /// <summary>
        /// Convert TCPFlag to Ushort
        /// </summary>  
        /// <param name="flags">The TCPFlag to convert</param>  
        /// <returns>An ushort array</returns>
        public static ushort[] FromTCPFlagToUshortArrray(TCPFlag flags)
        {
            // Each set TCPFlag bit adds one AMT code, always in the order FIN, SYN, RST, PUSH,
            // ACK, URG, ECNE, CWR, NS. For example, SYN|ACK gives the SYN code followed by the ACK
            // code, and TCPFlag.None gives an empty array.
            List<ushort> tmpFlags = new List<ushort>();
            if ((flags & TCPFlag.FIN) != 0)
            {
                tmpFlags.Add((ushort)AMTTCPFlag.FIN);
            }
            if ((flags & TCPFlag.SYN) != 0)
            {
                tmpFlags.Add((ushort)AMTTCPFlag.SYN);
            }
            if ((flags & TCPFlag.RST) != 0)
            {
                tmpFlags.Add((ushort)AMTTCPFlag.RST);
            }
            if ((flags & TCPFlag.PUSH) != 0)
            {
                tmpFlags.Add((ushort)AMTTCPFlag.PUSH);
            }
            if ((flags & TCPFlag.ACK) != 0)
            {
                tmpFlags.Add((ushort)AMTTCPFlag.ACK);
            }
            if ((flags & TCPFlag.URG) != 0)
            {
                tmpFlags.Add((ushort)AMTTCPFlag.URG);
            }
            if ((flags & TCPFlag.ECNE) != 0)
            {
                tmpFlags.Add((ushort)AMTTCPFlag.ECNE);
            }
            if ((flags & TCPFlag.CWR) != 0)
            {
                tmpFlags.Add((ushort)AMTTCPFlag.CWR);
            }
            if ((flags & TCPFlag.NS) != 0)
            {
                tmpFlags.Add((ushort)AMTTCPFlag.NS);
            }
            return tmpFlags.ToArray();
        }

        /// <summary>
        /// Convert Array of Ushort to TCPFlag
        /// </summary>  
        /// <param name="AMTTCPFlags">The Ushort to convert</param>  
        /// <returns>A TCPFlag array</returns>
        public static TCPFlag FromUshortArrraytoTCPFlag(IWsmanItem AMTTCPFlags)
        {

            // The result starts empty, so a null item or an empty array produces TCPFlag.None.
            TCPFlag result = TCPFlag.None;
            // A single value is read as a one-element array. Unknown codes are skipped, and
            // repeated codes leave the result unchanged because the flags are combined with OR.
            if (!AMTTCPFlags.IsNull)
            {
                foreach (IWsmanItem ushortFlag in AMTTCPFlags)
                {
                    // Each element must be numeric text that fits in 16 bits, or UInt16.Parse
                    // throws. The number is then compared with the AMTTCPFlag values.
                    switch ((AMTTCPFlag)(UInt16.Parse(ushortFlag.ToString())))
                    {
                        case AMTTCPFlag.FIN:
                            result |= TCPFlag.FIN;
                            break;
                        case AMTTCPFlag.SYN:
                            result |= TCPFlag.SYN;
                            break;
                        case AMTTCPFlag.RST:
                            result |= TCPFlag.RST;
                            break;
                        case AMTTCPFlag.PUSH:
                            result |= TCPFlag.PUSH;
                            break;
                        case AMTTCPFlag.ACK:
                            result |= TCPFlag.ACK;
                            break;
                        case AMTTCPFlag.URG:
                            result |= TCPFlag.URG;
                            break;
                        case AMTTCPFlag.ECNE:
                            result |= TCPFlag.ECNE;
                            break;
                        case AMTTCPFlag.CWR:
                            result |= TCPFlag.CWR;
                            break;
                        case AMTTCPFlag.NS:
                            result |= TCPFlag.NS;
                            break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Convert a PolicyID used in Policy.InstanceID to the right format in a WS-MAN message
        /// </summary>  
        /// <param name="policyID">The policyID to convert</param>  
        /// <returns>An string representation of the PolicyID</returns>
        public static String FromPolicyInstanceIDUintToString(uint policyID)
        {
            // The decimal ID is appended to the handle prefix. For example, 5 becomes "Intel(r)
            // AMT:Handle:5", which FromPolicyInstanceIDStringToUint turns back into 5.
            return StringHandle + policyID.ToString();
        }

        /// <summary>
        /// Convert a PolicyID used in Policy.InstanceID to the right format in a WS-MAN message
        /// </summary>  
        /// <param name="policyID">The policyID to convert</param>  
        /// <returns>An uint representing the PolicyID</returns>
        public static uint FromPolicyInstanceIDStringToUint(String policyID)
        {
            // The prefix is removed by length only, without checking its text. Whatever remains
            // must parse as an unsigned integer. A string shorter than the prefix makes Remove
            // throw.
            return uint.Parse(policyID.Remove(0, StringHandle.Length));
        }

        /// <summary>   
        /// Convert IPAddress to the right format in a WS-MAN message
        /// </summary>   
        /// <returns>A string representation of the IPAddress</returns>
        public static String FromIPAddressToIPString(IPAddress ipAddress)
        {
            StringBuilder address = new StringBuilder();

            byte[] addressBytes = ipAddress.GetAddressBytes();

            for (int i = 0; i < addressBytes.Length; i++)
            {
                address.Append(addressBytes[i].ToString("x2"));
            }
            return address.ToString();
        }

        /// <summary>   
        /// Convert string to the right format in a WS-MAN message
        /// </summary>   
        /// <returns>An IPAddress representation of an IP string</returns>
        public static IPAddress FromIPStringToIPAddress(String ipString)
        {
            // Each pair of characters is one hex byte, so "c0a80001" gives the bytes 192, 168, 0,
            // 1. With an odd length the last character is ignored. A non-hex pair makes
            // Convert.ToByte throw.
            byte[] addressbytes = new byte[ipString.Length / 2];

            for (int index = 0; index < ipString.Length / 2; index++)
            {
                addressbytes[index] = Convert.ToByte(ipString.Substring(index * 2, 2), 16);
            }
            // The IPAddress constructor accepts 4 bytes for IPv4 and 16 bytes for IPv6, and throws
            // for any other count.
            return new IPAddress(addressbytes);
        }

        /// <summary>
        /// Convert a AMT system filter to a HLAPI filter
        /// </summary> 
        /// <param name="networkFilter">The AMT network filter</param>  
        /// <param name="systemDefensePolicy">The AMT system defense policy</param>  
        /// <returns>The equivalent filter</returns>
        public static SystemFilter FromAMTSystemFilterToFilter(IManagedInstance networkFilter, IManagedInstance systemDefensePolicy)
        {
            // A system filter is identified only by its Name. A filter with no name is rejected as
            // not supported.
            if (networkFilter.GetProperty("Name").IsNull == false)
            {
                string name = networkFilter.GetProperty("Name").ToString();
                // For the anti-spoofing filter, the support level is read from the policy
                // instance, not from the network filter.
                if (String.Compare(name, StringAntiSpoffingFilter) == 0)
                {
                    return new AntiSpoofingFilter(name)
                    {
                        AntiSpoofSupport = (AntiSpoofingSupport)(UInt32.Parse(systemDefensePolicy.GetProperty("AntiSpoofingSupport").ToString()))
                    };


                }
                // The TX and RX else filters each build a DefaultPolicyFilter. Their count, drop
                // and event flags come from the policy's Tx or Rx default properties, and the
                // direction is fixed to Outgoing for TX and Incoming for RX.
                if (String.Compare(name, StringTXElseFilter) == 0)
                {
                    return new DefaultPolicyFilter(name)
                    {
                        Filter = new PolicyFilter(Boolean.Parse(systemDefensePolicy.GetProperty("TxDefaultCount").ToString()),
                                                  Boolean.Parse(systemDefensePolicy.GetProperty("TxDefaultDrop").ToString()),
                                                  Boolean.Parse(systemDefensePolicy.GetProperty("TxDefaultMatchEvent").ToString())
                                                  ),
                        Direction = FilterDirection.Outgoing
                    };

                }
                if (String.Compare(name, StringRXElseFilter) == 0)
                {
                    return new DefaultPolicyFilter(name)
                    {
                        Filter = new PolicyFilter(Boolean.Parse(systemDefensePolicy.GetProperty("RxDefaultCount").ToString()),
                                                  Boolean.Parse(systemDefensePolicy.GetProperty("RxDefaultDrop").ToString()),
                                                  Boolean.Parse(systemDefensePolicy.GetProperty("RxDefaultMatchEvent").ToString())
                                                  ),
                        Direction = FilterDirection.Incoming
                    };

                }
                else
                {
                    // The earlier matches return at once, so this branch is reached for every name
                    // other than the three known ones.
                    throw new ManageabilitySystemDefenseException(
                    "AMT_NetworkFilter " + name + " does not supported", "FromAMTSystemFilterToFilter", "", SDFailures.NotSupported);
                }

            }
            else
            {
                throw new ManageabilitySystemDefenseException(
                    "AMT_NetworkFilter does not supported", "FromAMTSystemFilterToFilter", "", SDFailures.NotSupported);
            }
        }

        /// <summary>
        /// Convert a AMT policy to a HLAPI policy
        /// </summary> 
        /// <param name="AMTPolicy">The AMT policy</param>  
        /// <returns>The equivalent policy</returns>
        public static Policy FromAMTPolicyToPolicy(IManagedInstance AMTPolicy, Collection<IManagedInstance> filtersCollection, bool supportTimeout)
        {
            // The policy InstanceID must carry the handle prefix, since it is decoded by
            // FromPolicyInstanceIDStringToUint.
            Policy policy = new Policy();
            policy.InstanceID = FromPolicyInstanceIDStringToUint(AMTPolicy.GetProperty("InstanceID").ToString());

            // PolicyName is optional, so Name can stay unset. PolicyPrecedence below is required
            // and parsed with no check.
            if (AMTPolicy.GetProperty("PolicyName").IsNull == false)
            {
                policy.Name = AMTPolicy.GetProperty("PolicyName").ToString();
            }
            policy.Precedence = UInt32.Parse(AMTPolicy.GetProperty("PolicyPrecedence").ToString());

            // Each of the three RX defaults must parse as a Boolean, such as "true" or "false".
            // The TX defaults follow the same rule just below.
            Boolean rxDefaultCount = Boolean.Parse(AMTPolicy.GetProperty("RxDefaultCount").ToString());
            Boolean rxDefaultDrop = Boolean.Parse(AMTPolicy.GetProperty("RxDefaultDrop").ToString());
            Boolean rxDefaultMatchEvent = Boolean.Parse(AMTPolicy.GetProperty("RxDefaultMatchEvent").ToString());
            policy.RxFilter = new PolicyFilter(rxDefaultCount, rxDefaultDrop, rxDefaultMatchEvent);

            bool txDefaultCount = Boolean.Parse(AMTPolicy.GetProperty("TxDefaultCount").ToString());
            bool txDefaultDrop = Boolean.Parse(AMTPolicy.GetProperty("TxDefaultDrop").ToString());
            bool txDefaultMatchEvent = Boolean.Parse(AMTPolicy.GetProperty("TxDefaultMatchEvent").ToString());
            policy.TxFilter = new PolicyFilter(txDefaultCount, txDefaultDrop, txDefaultMatchEvent);

            // If the policy carries no AntiSpoofingSupport value, Off is used.
            if (AMTPolicy.GetProperty("AntiSpoofingSupport").IsNull == false)
            {
                policy.antiSpoofingSupport = (AntiSpoofingSupport)(UInt32.Parse(AMTPolicy.GetProperty("AntiSpoofingSupport").ToString()));
            }
            else
            {
                policy.antiSpoofingSupport = AntiSpoofingSupport.Off;
            }
            // When supportTimeout is false, no device call is made and the timeout stays 0. Any
            // exception from the WS-MAN call is wrapped as an AMTFailure that names the policy and
            // keeps the original exception as the inner exception.
            try
            {
                uint timeout = 0;
                if (supportTimeout)
                {
                    timeout = GetTimeout(AMTPolicy.ToReference("InstanceID"));
                }

                policy.Timeout = timeout;
            }
            catch (Exception ex)
            {
                throw new ManageabilitySystemDefenseException("Failed to get the timeout of policy " + policy.Name + " : " + ex.Message, "FromAMTPolicyToPolicy", "", SDFailures.AMTFailure, "", ex, policy.Name);

            }
            // A new collection is always assigned, so a policy with no filters ends up with an
            // empty list, not null.
            policy.Filters = new Collection<UserFilter>();

            // Filters are converted in the order the collection gives them. One unsupported or
            // malformed filter throws and stops the whole policy conversion.
            foreach (IManagedInstance filter in filtersCollection)
            {
                UserFilter userFilter = FromAMTUserFilterToFilter(filter);
                policy.Filters.Add(userFilter);
            }

            return policy;
        }

        /// <summary>
        /// Gets the current system defense policy timeout value from the AMT subsystem.
        /// </summary>
        /// <param name="systemDefensePolicyRef">
        /// An <see cref="IManagedReference"/> to the system defense policy object.
        /// </param>
        /// <returns>
        /// The current timeout value, or zero if it could not be read.
        /// </returns>
        private static uint GetTimeout(IManagedReference systemDefensePolicyRef)
        {
            // This invokes the GetTimeout method on the referenced policy, and a failed call
            // throws to the caller.
            IManagedInstance methodInput = systemDefensePolicyRef.CreateMethodInput("GetTimeout");
            IManagedInstance methodResult = systemDefensePolicyRef.InvokeMethod(methodInput);
            // A ReturnValue of "0" means the Timeout property is read. Any other return value
            // yields 0, the same value used when timeouts are not supported.
            if (methodResult.GetProperty("ReturnValue").ToString().CompareTo("0") == 0)
            {
                return uint.Parse(methodResult.GetProperty("Timeout").ToString());
            }
            else
            {
                return 0;
            }
        }
    }

}
