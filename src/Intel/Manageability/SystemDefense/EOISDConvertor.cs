/*
 * Converts AMT System Defense filters, policies, TCP flag sets and anti-spoofing settings between
 * the library's user-side objects and the CircuitBreakerInterface types, in both directions.
 * FromUserFilterToAMTFilter and FromAMTFilterToUserFilter choose a packet kind by type tests. They
 * hand the shared parts to the InitializeAMTFilter_* and InitializeUserFilter_* helpers, which
 * fill the common fields, the IP layer and the transport ports. FromAMTPolicyToPolicy builds a
 * Policy and passes each AMT filter through FromAMTFilterToUserFilter. FromAMTSystemFilterToFilter
 * recognizes three fixed handles for the built-in anti-spoofing filter and the default TX and RX
 * filters. All conversion methods are static and keep no state.
 */
using System;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using CircuitBreakerInterface;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// Class for the EOI/SD entity to AMT entity conversion. 
    /// Utility class based on static methods, can not be instantiated
    /// </summary>
    /// <since>2.0</since>	 
    internal class EOISDConvertor
    {
        /// <summary>
        /// private ctor, no instantiation is required for this class
        /// Utility class based on static methods.
        /// </summary>
        /// <since>2.0</since>
        private EOISDConvertor()
        {
        }

        /// <summary>
        /// Convert a user filter to AMT Filter (without handle)
        /// </summary>
        /// <param name="filter">The UserFilter object to convert</param>
        /// <returns>the CircuitBreakerFilterType object</returns>
        /// <since>2.0</since>
        public static CircuitBreakerInterface.CircuitBreakerFilterType FromUserFilterToAMTFilter(UserFilter filter)
        {
            // No creation handle is set on the result; FromAMTFilterToUserFilter reads a handle
            // from the CircuitBreakerFilterInfoType wrapper, which this method does not produce.
            CircuitBreakerInterface.CircuitBreakerFilterType target = new CircuitBreakerInterface.CircuitBreakerFilterType();

            target.FilterName = filter.Name;
            // Profile and direction enums are stored as their numeric values, and
            // InitializeUserFilter_BasicMember casts the same numbers back, so the user enum
            // values must line up with the AMT codes.
            target.FilterProfile = (ushort)filter.Profile;
            // Profile data is written only for rate-limit filters; for any other profile
            // EventsPerSecond is dropped and FilterProfileData keeps its default.
            if (filter.Profile == FilterType.RateLimit)
            {
                target.FilterProfileData = filter.EventsPerSecond;
            }
            target.FilterDirection = (ushort)filter.Direction;
            // CreateEvent goes into ActionEventOnMatch, the same field the reverse conversion
            // reads it back from.
            target.ActionEventOnMatch = filter.CreateEvent;

            // A packet container is always attached, but its Item stays null when the filter is
            // neither an IPFilter nor an EthernetFilter; FromAMTFilterToUserFilter throws
            // NotSupported for such a packet.
            target.FilterPacket = new CircuitBreakerInterface.CircuitBreakerPacketType();
            IPFilter ipfilter = filter as IPFilter;
            if (ipfilter != null)
            {
                // The order of these type tests picks the packet kind: ProtocolFilter is tested
                // first, then TCPFilter, then UDPFilter, and any other IPFilter becomes a bare IP
                // packet.
                ProtocolFilter pFilter = ipfilter as ProtocolFilter;
                if (pFilter != null)
                {
                    CircuitBreakerPacketIPType ipFilter = new CircuitBreakerPacketIPType();
                    ipFilter.IPPacket = InitializeAMTFilter_IPPacket(ipfilter);
                    // NextProtocolSpecified is what separates the two IP-packet cases on the way
                    // back: true here yields a ProtocolFilter, while false in the bare-IP branch
                    // yields a plain IPFilter.
                    ipFilter.NextProtocolSpecified = true;
                    ipFilter.NextProtocol = pFilter.ProtocolID;
                    target.FilterPacket.Item = ipFilter;
                }
                else
                {
                    TCPFilter tcpFilter = ipfilter as TCPFilter;
                    if (tcpFilter != null)
                    {
                        CircuitBreakerPacketTCPType xTcpFilter = new CircuitBreakerPacketTCPType();
                        xTcpFilter.IPPacket = InitializeAMTFilter_IPPacket(ipfilter);
                        // TCP and UDP packets share the IP and port helpers; only TCP adds the
                        // tri-state flag set built from FlagsOn and FlagsOff.
                        xTcpFilter.IPLayeredPort = InitializeAMTFilter_TransportLayer(ipfilter);
                        xTcpFilter.TCPFlags = FromTCPFlagToAMTTCPFlag(tcpFilter.FlagsOn, tcpFilter.FlagsOff);
                        target.FilterPacket.Item = xTcpFilter;
                    }
                    else if (ipfilter as UDPFilter != null)
                    {
                        CircuitBreakerPacketUDPType xUdpFilter = new CircuitBreakerPacketUDPType();
                        xUdpFilter.IPPacket = InitializeAMTFilter_IPPacket(ipfilter);
                        xUdpFilter.IPLayeredPort = InitializeAMTFilter_TransportLayer(ipfilter);
                        target.FilterPacket.Item = xUdpFilter;
                    }
                    else
                    {
                        CircuitBreakerPacketIPType xIP = new CircuitBreakerPacketIPType();
                        xIP.IPPacket = InitializeAMTFilter_IPPacket(ipfilter);
                        // Leaving NextProtocol unspecified makes FromAMTFilterToUserFilter rebuild
                        // this packet as a plain IPFilter.
                        xIP.NextProtocolSpecified = false;
                        target.FilterPacket.Item = xIP;
                    }
                }
            }
            else
            {
                //L2
                EthernetFilter xl2 = filter as EthernetFilter;
                if (xl2 != null)
                {
                    CircuitBreakerPacketETHType xEthFilter = new CircuitBreakerPacketETHType();

                    // Only the frame type is carried for Ethernet filters; this packet kind gets
                    // no address or port fields.
                    xEthFilter.EthernetFrameType = xl2.ProtocolID;
                    target.FilterPacket.Item = xEthFilter;
                }
                //else L2 not supported...
            }
            return target;
        }

        /// <summary>
        /// Convert AMT filter to UserFilter
        /// </summary>
        /// <param name="AMTFilter">the CircuitBreakerFilterType object to convert</param>
        /// <returns>The UserFilter object</returns>
        /// <since>2.0</since>
        public static UserFilter FromAMTFilterToUserFilter(CircuitBreakerInterface.CircuitBreakerFilterInfoType AMTFilter)
        {
            // Dispatches on the runtime type of the packet Item. Each branch first creates the
            // matching UserFilter subtype, because the helpers below cast it to IPFilter or
            // TransportLayerFilter.
            UserFilter retFilter;
            // ProtocolFilter and plain IPFilter both arrive as an IP packet, so this branch splits
            // them by NextProtocolSpecified.
            if (AMTFilter.Filter.FilterPacket.Item != null && AMTFilter.Filter.FilterPacket.Item is CircuitBreakerInterface.CircuitBreakerPacketIPType)
            {
                CircuitBreakerInterface.CircuitBreakerPacketIPType ipFilter = AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketIPType;

                if (ipFilter.NextProtocolSpecified)
                {
                    retFilter = new ProtocolFilter();
                    ((ProtocolFilter)(retFilter)).ProtocolID = ipFilter.NextProtocol;
                }
                else
                {
                    retFilter = new IPFilter();
                }

                // The common fields (handle, name, profile, direction and event flag) come from
                // the info wrapper; the address part comes from the IP packet.
                InitializeUserFilter_BasicMember(AMTFilter, ref retFilter);
                InitializeUserFilter_IPPacket(ipFilter.IPPacket, ref retFilter);

                return retFilter;
            }
            else if (AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketTCPType != null)
            {
                CircuitBreakerInterface.CircuitBreakerPacketTCPType tcpFilter = AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketTCPType;

                retFilter = new TCPFilter();
                // These are filled by FromAMTTCPFlagToTCPFlag, which files each specified flag
                // into one of the two masks according to its value.
                TCPFlag flagon, flagoff;

                InitializeUserFilter_BasicMember(AMTFilter, ref retFilter);
                InitializeUserFilter_IPPacket(tcpFilter.IPPacket, ref retFilter);
                InitializeUserFilter_TransportLayer(tcpFilter.IPLayeredPort, ref retFilter);
                // The flags are written to locals rather than to the filter, so they must be
                // copied onto the TCPFilter afterwards.
                FromAMTTCPFlagToTCPFlag(tcpFilter.TCPFlags, out flagon, out flagoff);

                TCPFilter userfilter = retFilter as TCPFilter;
                if (userfilter != null)
                {
                    userfilter.FlagsOn = flagon;
                    userfilter.FlagsOff = flagoff;
                }
                // retFilter was created as a TCPFilter, so the cast yields that same object.
                return userfilter;

            }
            else if (AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketUDPType != null)
            {
                CircuitBreakerInterface.CircuitBreakerPacketUDPType udpFilter = AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketUDPType;

                retFilter = new UDPFilter();

                InitializeUserFilter_BasicMember(AMTFilter, ref retFilter);
                InitializeUserFilter_IPPacket(udpFilter.IPPacket, ref retFilter);
                InitializeUserFilter_TransportLayer(udpFilter.IPLayeredPort, ref retFilter);

                return retFilter;

            }
            else if (AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketETHType != null)
            {
                CircuitBreakerInterface.CircuitBreakerPacketETHType l2Filter = AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketETHType;

                // The EthernetFilter gets the common fields and the frame type, but no IP or port
                // data, matching what FromUserFilterToAMTFilter writes for it.
                retFilter = new EthernetFilter();

                InitializeUserFilter_BasicMember(AMTFilter, ref retFilter);
                ((EthernetFilter)(retFilter)).ProtocolID = l2Filter.EthernetFrameType;

                return retFilter;
            }
            else
            {
                // Reached for a null Item as well as for an unrecognized packet kind, so a user
                // filter that was neither IP nor Ethernet cannot be read back.
                throw new ManageabilitySystemDefenseException(AMTFilter.GetType().Name + " does not supported", "FromAMTFilterToUserFilter", string.Empty, SDFailures.NotSupported, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Fixed filter handles that FromAMTSystemFilterToFilter compares against to recognize the
        /// built-in filters; any other handle is rejected there.
        /// </summary>
        private const uint ANTI_SPOFFING_FILTER = 0xFFFFFFFA;
        private const uint TX_ELSE_FILTER = 0xFFFFFFFD;
        private const uint RX_ELSE_FILTER = 0xFFFFFFFC;

        /// <summary>
        /// Display names given to the SystemFilter objects built for those three handles.
        /// </summary>
        private const string StringAntiSpoffingFilter = "Anti Spoofing Filter";
        private const string StringTXElseFilter = "TX Else Filter";
        private const string StringRXElseFilter = "RX Else Filter";

        /// <summary>
        /// Convert AMT system filter to SystemFilter
        /// </summary>
        /// <param name="AMTPolicy">the CircuitBreakerPolicyType object holding the system filter</param>
        /// <param name="filterHandle">the handle of the system filter</param>
        /// <returns>The SystemFilter object</returns>
        /// <since>2.0</since>
        public static SystemFilter FromAMTSystemFilterToFilter(CircuitBreakerInterface.CircuitBreakerPolicyType AMTPolicy, uint filterHandle)
        {
            // The anti-spoofing case returns at once; its support level is read from the policy's
            // anti-spoofing filter and becomes Off when that filter is null.
            if (ANTI_SPOFFING_FILTER == filterHandle) 
            {
                AntiSpoofingFilter retFilter = new AntiSpoofingFilter(StringAntiSpoffingFilter);
                retFilter.AntiSpoofSupport = GetAntiSoofingSupport(AMTPolicy.AntiSpoofingFilter);

                return retFilter;
            }

            if (TX_ELSE_FILTER == filterHandle)
            {
                // The default TX and RX filters share one shape: count, drop and event actions
                // copied from the policy's default filter, with Direction fixing which side the
                // filter applies to.
                DefaultPolicyFilter retFilter = new DefaultPolicyFilter(StringTXElseFilter);

                retFilter.Filter = new PolicyFilter(AMTPolicy.DefaultTXFilter.ActionCount, AMTPolicy.DefaultTXFilter.ActionDrop,
                                                    AMTPolicy.DefaultTXFilter.ActionEventOnMatch);
                retFilter.Direction = FilterDirection.Outgoing;
                return retFilter;

            }
            else if (RX_ELSE_FILTER == filterHandle)
            {
                DefaultPolicyFilter retFilter = new DefaultPolicyFilter(StringRXElseFilter);
                retFilter.Filter = new PolicyFilter(AMTPolicy.DefaultRXFilter.ActionCount, AMTPolicy.DefaultRXFilter.ActionDrop,
                                                    AMTPolicy.DefaultRXFilter.ActionEventOnMatch);
                retFilter.Direction = FilterDirection.Incoming;
                return retFilter;
            }

            // Any handle other than the three constants ends here.
            throw new ManageabilitySystemDefenseException("Not supported filter", "FromAMTSystemFilterToFilter", string.Empty, SDFailures.NotSupported, string.Empty, string.Empty);
        }
        /// <summary>
        /// Convert TCP flags to AMT TCP flags
        /// </summary>
        /// <param name="flagOn">TCP flags on</param>
        /// <param name="flagOff">TCP flags off</param>
        /// <returns>CircuitBreakerIPLayeredTCPFlagsType object</returns>
        /// <since>2.0</since>
        public static CircuitBreakerIPLayeredTCPFlagsType FromTCPFlagToAMTTCPFlag(TCPFlag flagOn, TCPFlag flagOff)
        {
            // Each of the eight flags maps to a tri-state AMT field. A flag named in neither mask
            // stays unspecified, a flag in flagOn gives specified true, and a flag only in flagOff
            // gives specified false. Example: flagOn = SYN and flagOff = ACK give SYN specified
            // true, ACK specified false, and the other six unspecified.
            CircuitBreakerInterface.CircuitBreakerIPLayeredTCPFlagsType tcpFlags = new CircuitBreakerInterface.CircuitBreakerIPLayeredTCPFlagsType();

            #region TCP Flag assignment

            // A flag present in both masks is marked specified with the value true, because the
            // value test looks only at flagOn.
            if (((flagOn & TCPFlag.FIN) != 0) || ((flagOff & TCPFlag.FIN) != 0))
            {
                tcpFlags.TCP_FLAG_FINSpecified = true;
                tcpFlags.TCP_FLAG_FIN = ((flagOn & TCPFlag.FIN) != 0) ? true : false;
            }

            if (((flagOn & TCPFlag.SYN) != 0) || ((flagOff & TCPFlag.SYN) != 0))
            {
                tcpFlags.TCP_FLAG_SYNSpecified = true;
                tcpFlags.TCP_FLAG_SYN = ((flagOn & TCPFlag.SYN) != 0) ? true : false;
            }

            if (((flagOn & TCPFlag.RST) != 0) || ((flagOff & TCPFlag.RST) != 0))
            {
                tcpFlags.TCP_FLAG_RSTSpecified = true;
                tcpFlags.TCP_FLAG_RST = ((flagOn & TCPFlag.RST) != 0) ? true : false;
            }

            if (((flagOn & TCPFlag.PUSH) != 0) || ((flagOff & TCPFlag.PUSH) != 0))
            {
                tcpFlags.TCP_FLAG_PUSHSpecified = true;
                tcpFlags.TCP_FLAG_PUSH = ((flagOn & TCPFlag.PUSH) != 0) ? true : false;
            }

            if (((flagOn & TCPFlag.ACK) != 0) || ((flagOff & TCPFlag.ACK) != 0))
            {
                tcpFlags.TCP_FLAG_ACKSpecified = true;
                tcpFlags.TCP_FLAG_ACK = ((flagOn & TCPFlag.ACK) != 0) ? true : false;
            }

            if (((flagOn & TCPFlag.URG) != 0) || ((flagOff & TCPFlag.URG) != 0))
            {
                tcpFlags.TCP_FLAG_URGSpecified = true;
                tcpFlags.TCP_FLAG_URG = ((flagOn & TCPFlag.URG) != 0) ? true : false;
            }

            if (((flagOn & TCPFlag.ECNE) != 0) || ((flagOff & TCPFlag.ECNE) != 0))
            {
                tcpFlags.TCP_FLAG_ECNESpecified = true;
                tcpFlags.TCP_FLAG_ECNE = ((flagOn & TCPFlag.ECNE) != 0) ? true : false;
            }

            if (((flagOn & TCPFlag.CWR) != 0) || ((flagOff & TCPFlag.CWR) != 0))
            {
                tcpFlags.TCP_FLAG_CWRSpecified = true;
                tcpFlags.TCP_FLAG_CWR = ((flagOn & TCPFlag.CWR) != 0) ? true : false;
            }

            if (((flagOn & TCPFlag.NS) != 0) || ((flagOff & TCPFlag.NS) != 0))
            {
                tcpFlags.TCP_FLAG_NSSpecified = true;
                tcpFlags.TCP_FLAG_NS = ((flagOn & TCPFlag.NS) != 0) ? true : false;
            }

            #endregion

            // Only the properties named above are set; every flag in neither mask keeps the
            // object's default.
            return tcpFlags;
        }
        /// <summary>
        /// convert AMT TCP flags to TCP flags
        /// </summary>
        /// <param name="AMTITCPFlag">CircuitBreakerIPLayeredTCPFlagsType object</param>
        /// <param name="flagOn">TCP flags on</param>
        /// <param name="flagOff">TCP flags off</param>
        /// <since>2.0</since>
        public static void FromAMTTCPFlagToTCPFlag(CircuitBreakerInterface.CircuitBreakerIPLayeredTCPFlagsType AMTITCPFlag, out TCPFlag flagOn, out TCPFlag flagOff)
        {
            // Inverse of FromTCPFlagToAMTTCPFlag. Both masks start empty; each specified flag is
            // ORed into flagOn when true or into flagOff when false, and unspecified flags appear
            // in neither. So SYN specified true and ACK specified false give flagOn = SYN and
            // flagOff = ACK.
            flagOn = TCPFlag.None;
            flagOff = TCPFlag.None;
            // The Specified check has to come first; without it an unspecified flag would be filed
            // into one of the masks by its bool value.
            if (AMTITCPFlag.TCP_FLAG_FINSpecified)
            {
                if (AMTITCPFlag.TCP_FLAG_FIN)
                {
                    flagOn |= TCPFlag.FIN;
                }
                else
                {
                    flagOff |= TCPFlag.FIN;
                }
            }
            if (AMTITCPFlag.TCP_FLAG_SYNSpecified)
            {
                if (AMTITCPFlag.TCP_FLAG_SYN)
                {
                    flagOn |= TCPFlag.SYN;
                }
                else
                {
                    flagOff |= TCPFlag.SYN;
                }
            }
            if (AMTITCPFlag.TCP_FLAG_RSTSpecified)
            {
                if (AMTITCPFlag.TCP_FLAG_RST)
                {
                    flagOn |= TCPFlag.RST;
                }
                else
                {
                    flagOff |= TCPFlag.RST;
                }
            }
            if (AMTITCPFlag.TCP_FLAG_PUSHSpecified)
            {
                if (AMTITCPFlag.TCP_FLAG_PUSH)
                {
                    flagOn |= TCPFlag.PUSH;
                }
                else
                {
                    flagOff |= TCPFlag.PUSH;
                }
            }
            if (AMTITCPFlag.TCP_FLAG_ACKSpecified)
            {
                if (AMTITCPFlag.TCP_FLAG_ACK)
                {
                    flagOn |= TCPFlag.ACK;
                }
                else
                {
                    flagOff |= TCPFlag.ACK;
                }
            }
            if (AMTITCPFlag.TCP_FLAG_URGSpecified)
            {
                if (AMTITCPFlag.TCP_FLAG_URG)
                {
                    flagOn |= TCPFlag.URG;
                }
                else
                {
                    flagOff |= TCPFlag.URG;
                }
            }
            if (AMTITCPFlag.TCP_FLAG_ECNESpecified)
            {
                if (AMTITCPFlag.TCP_FLAG_ECNE)
                {
                    flagOn |= TCPFlag.ECNE;
                }
                else
                {
                    flagOff |= TCPFlag.ECNE;
                }
            }
            if (AMTITCPFlag.TCP_FLAG_CWRSpecified)
            {
                if (AMTITCPFlag.TCP_FLAG_CWR)
                {
                    flagOn |= TCPFlag.CWR;
                }
                else
                {
                    flagOff |= TCPFlag.CWR;
                }
            }
            if (AMTITCPFlag.TCP_FLAG_NSSpecified)
            {
                if (AMTITCPFlag.TCP_FLAG_NS)
                {
                    flagOn |= TCPFlag.NS;
                }
                else
                {
                    flagOff |= TCPFlag.NS;
                }
            }

        }

        /// <summary>
        /// Convert AMT policy info to user policy
        /// </summary>
        /// <param name="AMTPolicy">AMT policy to convert</param>
        /// <param name="filtersCollection">all AMT filters related to policy</param>
        /// <returns>Policy object</returns>
        /// <since>2.0</since>
        public static Policy FromAMTPolicyToPolicy(CircuitBreakerPolicyInfoType AMTPolicy, System.Collections.ObjectModel.Collection<CircuitBreakerFilterInfoType> filtersCollection)
        {
            // Copies the scalar policy fields, builds PolicyFilter objects for the default TX and
            // RX actions, then converts each supplied filter in collection order.
            Policy retPolicy = new Policy();

            // InstanceID comes from the creation handle on the info wrapper, not from the inner
            // Policy object.
            retPolicy.InstanceID = AMTPolicy.PolicyCreationHandle;

            // A null name is skipped, so the Policy keeps its constructor default.
            if (AMTPolicy.Policy.PolicyName != null)
            {
                retPolicy.Name = AMTPolicy.Policy.PolicyName;
            }
            retPolicy.Precedence = AMTPolicy.Policy.PolicyPrecedence;
            retPolicy.TxFilter = new PolicyFilter(AMTPolicy.Policy.DefaultTXFilter.ActionCount, AMTPolicy.Policy.DefaultTXFilter.ActionDrop, AMTPolicy.Policy.DefaultTXFilter.ActionEventOnMatch);
            retPolicy.RxFilter = new PolicyFilter(AMTPolicy.Policy.DefaultRXFilter.ActionCount, AMTPolicy.Policy.DefaultRXFilter.ActionDrop, AMTPolicy.Policy.DefaultRXFilter.ActionEventOnMatch);
            // A null anti-spoofing filter yields Off.
            retPolicy.antiSpoofingSupport = GetAntiSoofingSupport(AMTPolicy.Policy.AntiSpoofingFilter);

            // Timeout is copied only when it is flagged as specified; otherwise the Policy keeps
            // its default timeout.
            if (AMTPolicy.Policy.TimeoutSpecified)
            {
                retPolicy.Timeout = AMTPolicy.Policy.Timeout;
            }

            // A new collection replaces any existing one, so Filters holds exactly the converted
            // entries.
            retPolicy.Filters = new System.Collections.ObjectModel.Collection<UserFilter>();

            // An unsupported packet kind in any entry throws from FromAMTFilterToUserFilter, and
            // then no Policy is returned. An empty collection yields an empty Filters list.
            foreach (CircuitBreakerFilterInfoType filter in filtersCollection)
            {
                UserFilter retFilter = FromAMTFilterToUserFilter(filter);
                retPolicy.Filters.Add(retFilter);
            }
            return retPolicy;
        }

        /// <summary>
        /// Get antispoofing type
        /// </summary>
        /// <param name="antiSppfingFilter">the AMT antispoofing filter</param>
        /// <returns>antispoofing type</returns>
        /// <since>2.0</since>
        public static AntiSpoofingSupport GetAntiSoofingSupport(CircuitBreakerAntiSpoofingFilterType antiSppfingFilter)
        {
            // A null filter maps to Off, and so does a filter with both actions false.
            if (antiSppfingFilter != null)
            {
                //the order of the if's is IMPORTANT!
                if (antiSppfingFilter.ActionCount && antiSppfingFilter.ActionEventOnMatch)
                {
                    return AntiSpoofingSupport.CountingAndEventOnMatch;
                }
                else if (antiSppfingFilter.ActionCount)
                {
                    return AntiSpoofingSupport.Count;
                }
                else if (antiSppfingFilter.ActionEventOnMatch)
                {
                    return AntiSpoofingSupport.EventOnMatch;
                }
            }

            return AntiSpoofingSupport.Off;
        }

        /// <summary>
        /// Get AMT anti sppofing filter
        /// </summary>
        /// <param name="antiSppfingFilter">user anti sppofing filter</param>
        /// <returns>AMT anti sppofing filter</returns>
        /// <since>2.0</since>
        public static CircuitBreakerAntiSpoofingFilterType GetAntiSpoofingFilter(AntiSpoofingSupport antiSppfingFilter)
        {
            // Inverse of GetAntiSoofingSupport: Off becomes no AMT filter at all, so Off and null
            // convert to each other.
            if (AntiSpoofingSupport.Off == antiSppfingFilter)
            {
                return null;
            }

            //in all other cases, the AMT anti-spoofing filter is not NULL and is identical in count & EventOnMatch filters
            CircuitBreakerAntiSpoofingFilterType retFilter = new CircuitBreakerAntiSpoofingFilterType();

            // Count gives (true, false), EventOnMatch gives (false, true), and
            // CountingAndEventOnMatch gives (true, true). Any other enum value returns a filter
            // with both flags left at their defaults.
            if (AntiSpoofingSupport.CountingAndEventOnMatch == antiSppfingFilter)
            {
                retFilter.ActionCount = retFilter.ActionEventOnMatch = true;
            }
            else if (AntiSpoofingSupport.Count == antiSppfingFilter)
            {
                retFilter.ActionCount = true;
                retFilter.ActionEventOnMatch = false;
            }
            else if (AntiSpoofingSupport.EventOnMatch == antiSppfingFilter)
            {
                retFilter.ActionCount = false;
                retFilter.ActionEventOnMatch = true;
            }

            return retFilter;
        }

        /// <summary>
        /// Initialize user filter IP layer
        /// </summary>
        /// <param name="AMTIPPacket">AMT IP packet</param>
        /// <param name="ipFilter">user filter object</param>
        /// <since>2.0</since>
        public static void InitializeUserFilter_IPPacket(CircuitBreakerInterface.CircuitBreakerIPPacketType AMTIPPacket, ref UserFilter ipFilter)
        {
            // Any Item that is not the IPv4 type is treated as IPv6 by the cast in the else
            // branch. The descriptor is copied into a fresh wrapper only to read it; the wrapper
            // is not returned.
            if (AMTIPPacket.Item is CircuitBreakerInterface.CircuitBreakerIPv4Type)
            {
                CircuitBreakerInterface.CircuitBreakerIPv4Type ipFilter4 = new CircuitBreakerInterface.CircuitBreakerIPv4Type();

                ipFilter4.IPv4Desc = ((CircuitBreakerInterface.CircuitBreakerIPv4Type)AMTIPPacket.Item).IPv4Desc;
                ((IPFilter)(ipFilter)).IpVersion = IPVersion.IPv4;

                // IpVersion is set even when the descriptor is null; address, mask and direction
                // are filled only when a descriptor exists and otherwise keep their prior values.
                // Address and mask are strings parsed with IPAddress.Parse, which throws on text
                // it cannot read.
                if (ipFilter4.IPv4Desc != null && ipFilter as IPFilter != null)
                {
                    ((IPFilter)(ipFilter)).IPAddress = System.Net.IPAddress.Parse(ipFilter4.IPv4Desc.Address);
                    ((IPFilter)(ipFilter)).IPMask = System.Net.IPAddress.Parse(ipFilter4.IPv4Desc.AddressMask);
                    ((IPFilter)(ipFilter)).IPHeaderAddress = (HeaderIPAddress)ipFilter4.IPv4Desc.IPAddressDirection;
                }
            }
            else
            {
                CircuitBreakerInterface.CircuitBreakerIPv6Type ipFilter6 = new CircuitBreakerInterface.CircuitBreakerIPv6Type();

                ipFilter6.IPv6Desc = ((CircuitBreakerInterface.CircuitBreakerIPv6Type)AMTIPPacket.Item).IPv6Desc;
                ((IPFilter)(ipFilter)).IpVersion = IPVersion.IPv6;

                // The IPv6 path mirrors the IPv4 one field for field.
                if (ipFilter6.IPv6Desc != null && ipFilter as IPFilter != null)
                {
                    ((IPFilter)(ipFilter)).IPAddress = System.Net.IPAddress.Parse(ipFilter6.IPv6Desc.Address);
                    ((IPFilter)(ipFilter)).IPMask = System.Net.IPAddress.Parse(ipFilter6.IPv6Desc.AddressMask);
                    ((IPFilter)(ipFilter)).IPHeaderAddress = (HeaderIPAddress)ipFilter6.IPv6Desc.IPAddressDirection;
                }
            }
        }

        /// <summary>
        /// Initialize user filter basic members
        /// </summary>
        /// <param name="AMTFilter">the filter to convert</param>
        /// <param name="filter">the filter to apend</param>
        /// <since>2.0</since>
        public static void InitializeUserFilter_BasicMember(CircuitBreakerInterface.CircuitBreakerFilterInfoType AMTFilter, ref UserFilter filter)
        {
            // Writes the fields common to every filter kind; the subtype-specific parts are added
            // by the other InitializeUserFilter_ helpers.
            filter.InstanceID = AMTFilter.FilterCreationHandle;

            // A null AMT name is skipped, so the UserFilter keeps the name it already has.
            if (AMTFilter.Filter.FilterName != null)
            {
                filter.Name = AMTFilter.Filter.FilterName;
            }

            // The numeric profile and direction codes are cast straight to the user enums. C# enum
            // casts do not validate, so a code with no matching member still becomes that numeric
            // enum value.
            filter.Profile = (FilterType)AMTFilter.Filter.FilterProfile;
            // EventsPerSecond is taken from FilterProfileData only for rate-limit filters,
            // mirroring FromUserFilterToAMTFilter.
            if (AMTFilter.Filter.FilterProfile == (ushort)FilterType.RateLimit)
            {
                filter.EventsPerSecond = AMTFilter.Filter.FilterProfileData;
            }
            filter.Direction = (FilterDirection)AMTFilter.Filter.FilterDirection;
            filter.CreateEvent = AMTFilter.Filter.ActionEventOnMatch;
        }

        /// <summary>
        /// Initialize user filter transport layer
        /// </summary>
        /// <param name="layeredPort">the current transport layer object</param>
        /// <param name="transportLayerFilter">the user filter to apend</param>
        /// <since>2.0</since>
        public static void InitializeUserFilter_TransportLayer(CircuitBreakerInterface.CircuitBreakerIPLayeredPortType layeredPort, ref UserFilter transportLayerFilter)
        {
            // A null port element means no port filter; otherwise the choice tag decides how the
            // ports are restored. A source range gives Source with Port1 = PortMin and Port2 =
            // PortMax, and a destination range does the same with Destination. A simple pair gives
            // Both, with Port1 as the source port and Port2 as the destination port. An unlisted
            // tag leaves the filter unchanged.
            if (layeredPort != null)
            {
                // ItemElementName, not the runtime type of Item, selects the branch, and Item is
                // then cast to the type that tag implies.
                if (CircuitBreakerInterface.ItemChoiceType.IPLayeredPortRangeSource == layeredPort.ItemElementName)
                {
                    ((TransportLayerFilter)(transportLayerFilter)).PortFilterExists = true;
                    ((TransportLayerFilter)(transportLayerFilter)).HeaderPortAddress = HeaderPortAddresses.Source;
                    ((TransportLayerFilter)(transportLayerFilter)).Port1 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType)layeredPort.Item).PortMin;
                    ((TransportLayerFilter)(transportLayerFilter)).Port2 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType)layeredPort.Item).PortMax;
                }
                else if (CircuitBreakerInterface.ItemChoiceType.IPLayeredPortRangeDestination == layeredPort.ItemElementName)
                {
                    ((TransportLayerFilter)(transportLayerFilter)).PortFilterExists = true;
                    ((TransportLayerFilter)(transportLayerFilter)).HeaderPortAddress = HeaderPortAddresses.Destination;
                    ((TransportLayerFilter)(transportLayerFilter)).Port1 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType)layeredPort.Item).PortMin;
                    ((TransportLayerFilter)(transportLayerFilter)).Port2 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType)layeredPort.Item).PortMax;
                }
                else if (CircuitBreakerInterface.ItemChoiceType.IPLayeredPortSimple == layeredPort.ItemElementName)
                {
                    ((TransportLayerFilter)(transportLayerFilter)).PortFilterExists = true;
                    ((TransportLayerFilter)(transportLayerFilter)).HeaderPortAddress = HeaderPortAddresses.Both;
                    ((TransportLayerFilter)(transportLayerFilter)).Port1 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortSimpleType)layeredPort.Item).SourcePort;
                    ((TransportLayerFilter)(transportLayerFilter)).Port2 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortSimpleType)layeredPort.Item).DestinationPort;
                }
            }
            else
            {
                ((TransportLayerFilter)(transportLayerFilter)).PortFilterExists = false;
            }
        }

        /// <summary>
        /// Initialize AMT IP layer filter
        /// </summary>
        /// <param name="ipFilter">user's IP filter</param>
        /// <returns>AMT's IP layer filter</returns>
        /// <since>2.0</since>
        public static CircuitBreakerIPPacketType InitializeAMTFilter_IPPacket(IPFilter ipFilter)
        {
            // Builds the AMT IP layer from the user filter: IpVersion picks the IPv4 or IPv6
            // wrapper, and any version other than IPv4 is written as IPv6.
            CircuitBreakerInterface.CircuitBreakerIPPacketType retIPPacket = new CircuitBreakerInterface.CircuitBreakerIPPacketType();

            if (IPVersion.IPv4 == ipFilter.IpVersion)
            {
                CircuitBreakerInterface.CircuitBreakerIPv4Type temp = new CircuitBreakerInterface.CircuitBreakerIPv4Type();

                // With no IPAddress the descriptor is null, which InitializeUserFilter_IPPacket
                // reads back by leaving the address fields untouched. When an address is present,
                // IPMask.ToString() is also called, so IPMask must be non-null whenever IPAddress
                // is.
                if (ipFilter.IPAddress != null)
                {
                    temp.IPv4Desc = new CircuitBreakerInterface.CircuitBreakerIPv4AddressAndMaskType();
                    temp.IPv4Desc.Address = ipFilter.IPAddress.ToString();
                    temp.IPv4Desc.AddressMask = ipFilter.IPMask.ToString();
                    // Direction is encoded as 0 for Source and 1 for every other HeaderIPAddress
                    // value; the reverse path casts this number directly back to HeaderIPAddress.
                    temp.IPv4Desc.IPAddressDirection = (ipFilter.IPHeaderAddress == HeaderIPAddress.Source) ? (ushort)(0) : (ushort)(1);
                }
                else
                {
                    temp.IPv4Desc = null;
                }

                retIPPacket.Item = temp;
            }
            else
            {
                CircuitBreakerInterface.CircuitBreakerIPv6Type temp = new CircuitBreakerInterface.CircuitBreakerIPv6Type();

                if (ipFilter.IPAddress != null)
                {
                    temp.IPv6Desc = new CircuitBreakerInterface.CircuitBreakerIPv6AddressAndMaskType();
                    temp.IPv6Desc.Address = ipFilter.IPAddress.ToString();
                    temp.IPv6Desc.AddressMask = ipFilter.IPMask.ToString();
                    // Uses the same direction encoding as the IPv4 branch.
                    temp.IPv6Desc.IPAddressDirection = (ipFilter.IPHeaderAddress == HeaderIPAddress.Source) ? (ushort)(0) : (ushort)(1);
                }
                else
                {
                    temp.IPv6Desc = null;
                }

                retIPPacket.Item = temp;
            }

            return retIPPacket;
        }

        /// <summary>
        /// Initialize AMT transport layer filter
        /// </summary>
        /// <param name="ipFilter">user's layer 4 filter</param>
        /// <returns>AMT's layer 4 filter</returns>
        public static CircuitBreakerIPLayeredPortType InitializeAMTFilter_TransportLayer(IPFilter ipFilter)
        {
            // When the filter has no port data, an empty port element with no Item set is
            // returned, so callers always get a non-null object.
            CircuitBreakerIPLayeredPortType retType = new CircuitBreakerIPLayeredPortType();

            // The IPFilter argument need not be a TransportLayerFilter; in that case, or when
            // PortFilterExists is false, no port choice is written.
            var l4 = ipFilter as TransportLayerFilter;

            if ((l4 != null) && (l4.PortFilterExists == true))
            {
                switch (l4.HeaderPortAddress)
                {
                    // Source and Destination map to a port range on that header field, with Port1
                    // as the minimum and Port2 as the maximum. Example: Source with Port1 = 80 and
                    // Port2 = 90 gives IPLayeredPortRangeSource with PortMin 80 and PortMax 90.
                    case HeaderPortAddresses.Source:
                        {
                            CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType port = new CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType();

                            port.PortMin = (ushort)l4.Port1;
                            port.PortMax = (ushort)l4.Port2;
                            retType.ItemElementName = ItemChoiceType.IPLayeredPortRangeSource;
                            retType.Item = port;
                            break;
                        }
                    case HeaderPortAddresses.Destination:
                        {
                            CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType port = new CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType();

                            port.PortMin = (ushort)l4.Port1;
                            port.PortMax = (ushort)l4.Port2;
                            retType.ItemElementName = ItemChoiceType.IPLayeredPortRangeDestination;
                            retType.Item = port;
                            break;
                        }
                    // Any other header choice, Both included, becomes a simple pair in which Port1
                    // is the source port and Port2 the destination port, matching how
                    // InitializeUserFilter_TransportLayer reads it back.
                    default:
                        {
                            CircuitBreakerInterface.CircuitBreakerIPLayeredPortSimpleType port = new CircuitBreakerInterface.CircuitBreakerIPLayeredPortSimpleType();

                            port.SourcePort = (ushort)l4.Port1;
                            port.DestinationPort = (ushort)l4.Port2;
                            retType.ItemElementName = ItemChoiceType.IPLayeredPortSimple;
                            retType.Item = port;
                            break;
                        }
                }
            }

            return retType;
        }
    }

}
