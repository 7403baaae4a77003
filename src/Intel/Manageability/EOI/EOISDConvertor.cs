/*
 * Converts System Defense filters and policies between the user-side model (UserFilter subclasses,
 * Policy and the built-in system filters) and the CircuitBreakerInterface service types, in both
 * directions. Going out, FromUserFilterToAMTFilter picks a packet type from the runtime type of
 * the filter and hands the IP part, the port part and the TCP flags to the InitializeAMTFilter
 * helpers and FromTCPFlagToAMTTCPFlag. Coming back, FromAMTFilterToUserFilter creates the subclass
 * that matches the packet Item first and then fills it through the InitializeUserFilter helpers,
 * which cast their ref argument to the subclass they need. FromAMTPolicyToPolicy wraps that filter
 * conversion for a whole policy, and the anti-spoofing helpers map between an enum and a pair of
 * booleans. The methods share no state and need no set order of calls.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using Intel.Manageability.Exceptions;
using Intel.Manageability.SystemDefense;
using Intel.Manageability.EOIGMWS;
using CircuitBreakerInterface = Intel.Manageability.EOIGMWS.CircuitBreakerInterface;

namespace Intel.Manageability.EOI
{
    /// <summary>
    /// Holds no state: every method is static and the constructor is private, so callers go through
    /// the type name.
    /// </summary>
    class EOISDConvertor
    {
        /// <summary>
        /// Filter handles that FromAMTSystemFilterToFilter compares against to decide which
        /// built-in system filter to build; any other handle is rejected there.
        /// </summary>
        const UInt32 ANTI_SPOFFING_FILTER = 0xfffffffa;
        const UInt32 TX_ELSE_FILTER = 0xfffffffd;
        const UInt32 RX_ELSE_FILTER = 0xfffffffc;
        /// <summary>
        /// Display names given to the built-in system filters built for the matching handles above.
        /// </summary>
        const string StringAntiSpoffingFilter = "Anti Spoofing Filter";
        const string StringTXElseFilter = "TX Else Filter";
        const string StringRXElseFilter = "RX Else Filter";

        private EOISDConvertor()
        {
        }

        #region Public Methods

        /// <summary>
        /// Builds a service filter from a user filter by copying the common fields and then
        /// choosing the packet part from the filter's runtime type. The checks run in the order
        /// ProtocolFilter, TCPFilter, UDPFilter, plain IPFilter and then EthernetFilter, so a
        /// filter that passes several casts gets the first match. A filter that is neither an
        /// IPFilter nor an EthernetFilter keeps an empty FilterPacket with no Item.
        /// </summary>
        public static CircuitBreakerInterface.CircuitBreakerFilterType FromUserFilterToAMTFilter(UserFilter filter)
        {
            CircuitBreakerInterface.CircuitBreakerFilterType AMTUserFilter = new CircuitBreakerInterface.CircuitBreakerFilterType();
            AMTUserFilter.FilterName = filter.Name;
            // Profile and Direction are passed as their numeric enum values, and
            // InitializeUserFilter_BasicMember casts them back the same way.
            AMTUserFilter.FilterProfile = (UInt16)filter.Profile;
            // Profile data carries events per second only for rate-limit filters; for every other
            // profile it keeps its default value.
            if (filter.Profile == FilterType.RateLimit)
            {
                AMTUserFilter.FilterProfileData = filter.EventsPerSecond;
            }

            AMTUserFilter.FilterDirection = (UInt16)filter.Direction;
            AMTUserFilter.ActionEventOnMatch = filter.CreateEvent;
            // FilterPacket is always created here, so it is never null, even when none of the
            // branches below sets its Item.
            AMTUserFilter.FilterPacket = new CircuitBreakerInterface.CircuitBreakerPacketType();
            // Ethernet is tried only after the IPFilter cast fails, so the Ethernet branch handles
            // non-IP filters only.
            IPFilter ipFilter = (filter as IPFilter);
            if (ipFilter != null)
            {
                ProtocolFilter protocolFilter = ipFilter as ProtocolFilter;
                if (protocolFilter != null)
                {
                    // A protocol filter becomes an IP packet with NextProtocolSpecified set, which
                    // is the marker the reverse conversion uses to rebuild a ProtocolFilter
                    // instead of a plain IPFilter.
                    CircuitBreakerInterface.CircuitBreakerPacketIPType circuitBreakerPacketIPType = new CircuitBreakerInterface.CircuitBreakerPacketIPType();
                    circuitBreakerPacketIPType.IPPacket = InitializeAMTFilter_IPPacket(ipFilter);
                    circuitBreakerPacketIPType.NextProtocolSpecified = true;
                    circuitBreakerPacketIPType.NextProtocol = protocolFilter.ProtocolID;
                    AMTUserFilter.FilterPacket.Item = circuitBreakerPacketIPType;
                }
                else
                {
                    TCPFilter tcFilter = ipFilter as TCPFilter;
                    if (tcFilter != null)
                    {
                        // A TCP packet carries the IP part, the port part and the flag part; the
                        // port part is an empty object when the filter has no port filter.
                        CircuitBreakerInterface.CircuitBreakerPacketTCPType circuitBreakerPacketTCPType = new CircuitBreakerInterface.CircuitBreakerPacketTCPType();
                        circuitBreakerPacketTCPType.IPPacket = InitializeAMTFilter_IPPacket(ipFilter);
                        circuitBreakerPacketTCPType.IPLayeredPort = InitializeAMTFilter_TransportLayer(ipFilter);
                        circuitBreakerPacketTCPType.TCPFlags = FromTCPFlagToAMTTCPFlag(tcFilter.FlagsOn, tcFilter.FlagsOff);
                        AMTUserFilter.FilterPacket.Item = circuitBreakerPacketTCPType;
                    }
                    else
                    {
                        UDPFilter udpFilter = ipFilter as UDPFilter;
                        if (udpFilter != null)
                        {
                            // A UDP packet uses the same IP and port parts as TCP but carries no
                            // flags.
                            CircuitBreakerInterface.CircuitBreakerPacketUDPType circuitBreakerPacketUDPType = new CircuitBreakerInterface.CircuitBreakerPacketUDPType();
                            circuitBreakerPacketUDPType.IPPacket = InitializeAMTFilter_IPPacket(ipFilter);
                            circuitBreakerPacketUDPType.IPLayeredPort = InitializeAMTFilter_TransportLayer(ipFilter);
                            AMTUserFilter.FilterPacket.Item = circuitBreakerPacketUDPType;
                        }
                        else
                        {
                            // Any other IP filter becomes an IP packet with NextProtocolSpecified
                            // false, so it reads back as a plain IPFilter.
                            CircuitBreakerInterface.CircuitBreakerPacketIPType circuitBreakerPacketIPType = new CircuitBreakerInterface.CircuitBreakerPacketIPType();
                            circuitBreakerPacketIPType.IPPacket = InitializeAMTFilter_IPPacket(ipFilter);
                            circuitBreakerPacketIPType.NextProtocolSpecified = false;
                            AMTUserFilter.FilterPacket.Item = circuitBreakerPacketIPType;
                        }
                    }
                }
            }
            else
            {
                EthernetFilter ethernetFilter = filter as EthernetFilter;
                if (ethernetFilter != null)
                {
                    // An Ethernet filter carries only the frame type, taken from ProtocolID; no IP
                    // or port parts are built.
                    CircuitBreakerInterface.CircuitBreakerPacketETHType ethernetPacket = new CircuitBreakerInterface.CircuitBreakerPacketETHType();
                    ethernetPacket.EthernetFrameType = ethernetFilter.ProtocolID;
                    AMTUserFilter.FilterPacket.Item = ethernetPacket;
                }
            }
            return AMTUserFilter;
        }

        /// <summary>
        /// Rebuilds a user filter from a service filter by testing the packet Item against the IP,
        /// TCP, UDP and Ethernet types in turn and creating the matching subclass. The concrete
        /// object has to exist before the InitializeUserFilter helpers run, because they cast the
        /// ref argument with as and expect an IPFilter or TransportLayerFilter.
        /// </summary>
        public static UserFilter FromAMTFilterToUserFilter(CircuitBreakerInterface.CircuitBreakerFilterInfoType AMTFilter)
        {
            UserFilter generalFilter;
            // Each test uses as, so a null Item fails all four tests and ends in the NotSupported
            // exception at the end.
            CircuitBreakerInterface.CircuitBreakerPacketIPType ipPacket = AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketIPType;
            if (ipPacket != null)
            {
                // NextProtocolSpecified decides between ProtocolFilter and plain IPFilter, the
                // reverse of what the forward conversion writes.
                if (ipPacket.NextProtocolSpecified == true)
                {
                    generalFilter = new ProtocolFilter();
                    (generalFilter as ProtocolFilter).ProtocolID = ipPacket.NextProtocol;
                }
                else
                {
                    generalFilter = new IPFilter();
                }
                // Common members are filled first; the IP helper then sets version, address, mask
                // and direction on the same object, which the helpers update without replacing the
                // reference.
                InitializeUserFilter_BasicMember(AMTFilter, ref generalFilter);
                InitializeUserFilter_IPPacket(ipPacket.IPPacket, ref generalFilter);
                return generalFilter;
            }
            CircuitBreakerInterface.CircuitBreakerPacketTCPType tcpPacket = AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketTCPType;
            if (tcpPacket != null)
            {
                generalFilter = new TCPFilter();
                InitializeUserFilter_BasicMember(AMTFilter, ref generalFilter);
                InitializeUserFilter_IPPacket(tcpPacket.IPPacket, ref generalFilter);
                InitializeUserFilter_TransportLayer(tcpPacket.IPLayeredPort, ref generalFilter);
                // The flag triples come back as two masks: flags that are specified and true go to
                // flagOn, and flags that are specified and false go to flagOff.
                TCPFlag flagOn, flagOff;
                FromAMTTCPFlagToTCPFlag(tcpPacket.TCPFlags, out flagOn, out flagOff);
                TCPFilter tcFilter = generalFilter as TCPFilter;
                if (tcFilter != null)
                {
                    tcFilter.FlagsOn = flagOn;
                    tcFilter.FlagsOff = flagOff;
                }
                return tcFilter;
            }
            CircuitBreakerInterface.CircuitBreakerPacketUDPType udpPacket = AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketUDPType;
            if (udpPacket != null)
            {
                generalFilter = new UDPFilter();
                InitializeUserFilter_BasicMember(AMTFilter, ref generalFilter);
                InitializeUserFilter_IPPacket(udpPacket.IPPacket, ref generalFilter);
                InitializeUserFilter_TransportLayer(udpPacket.IPLayeredPort, ref generalFilter);
                return generalFilter;
            }
            CircuitBreakerInterface.CircuitBreakerPacketETHType ethernetPacket = AMTFilter.Filter.FilterPacket.Item as CircuitBreakerInterface.CircuitBreakerPacketETHType;
            if (ethernetPacket != null)
            {
                generalFilter = new EthernetFilter();
                InitializeUserFilter_BasicMember(AMTFilter, ref generalFilter);
                ((EthernetFilter)generalFilter).ProtocolID = ethernetPacket.EthernetFrameType;
                return generalFilter;
            }
            throw new ManageabilitySystemDefenseException(AMTFilter.GetType().Name + " does not supported", SDFailures.NotSupported);
        }

        /// <summary>
        /// Returns one of three built-in system filters chosen by handle, reading their settings
        /// from the policy. For example, a handle equal to TX_ELSE_FILTER gives a
        /// DefaultPolicyFilter named by StringTXElseFilter, with the count, drop and event flags of
        /// DefaultTXFilter and Outgoing direction. Any other handle throws NotSupported.
        /// </summary>
        public static SystemFilter FromAMTSystemFilterToFilter(CircuitBreakerInterface.CircuitBreakerPolicyType AMTPolicy, UInt32 filterHandle)
        {
            if (ANTI_SPOFFING_FILTER == filterHandle)
            {
                // The anti-spoofing filter's only setting is the support level taken from the
                // policy's anti-spoofing object, which is Off when that object is null.
                return new AntiSpoofingFilter(StringAntiSpoffingFilter)
                {
                    AntiSpoofSupport = GetAntiSoofingSupport(AMTPolicy.AntiSpoofingFilter)
                };
            }
            else if (TX_ELSE_FILTER == filterHandle)
            {
                return new DefaultPolicyFilter(StringTXElseFilter)
                {
                    Filter = new PolicyFilter(AMTPolicy.DefaultTXFilter.ActionCount, AMTPolicy.DefaultTXFilter.ActionDrop, AMTPolicy.DefaultTXFilter.ActionEventOnMatch),
                    Direction = FilterDirection.Outgoing
                };
            }
            else if (RX_ELSE_FILTER == filterHandle)
            {
                // The RX default filter mirrors the TX case but reads DefaultRXFilter and sets
                // Incoming direction.
                return new DefaultPolicyFilter(StringRXElseFilter)
                {
                    Filter = new PolicyFilter(AMTPolicy.DefaultRXFilter.ActionCount, AMTPolicy.DefaultRXFilter.ActionDrop, AMTPolicy.DefaultRXFilter.ActionEventOnMatch),
                    Direction = FilterDirection.Incoming
                };
            }
            else
            {
                throw new ManageabilitySystemDefenseException("Not supported filter", SDFailures.NotSupported);
            }

        }
        #endregion

        #region TCP Flag Convertor

        /// <summary>
        /// Encodes two flag masks as tri-state values, one per flag. A flag found in either mask is
        /// marked Specified, its value is true when it is in flagOn and false when it is only in
        /// flagOff, and a flag in neither mask stays unspecified. A flag in both masks comes out
        /// Specified and true. For example, flagOn = SYN and flagOff = ACK gives SYN specified
        /// true, ACK specified false and the other six flags unspecified.
        /// </summary>
        public static CircuitBreakerInterface.CircuitBreakerIPLayeredTCPFlagsType FromTCPFlagToAMTTCPFlag(TCPFlag flagOn, TCPFlag flagOff)
        {
            CircuitBreakerInterface.CircuitBreakerIPLayeredTCPFlagsType result = new CircuitBreakerInterface.CircuitBreakerIPLayeredTCPFlagsType();

            if ((flagOn & TCPFlag.FIN) != 0 || (flagOff & TCPFlag.FIN) != 0)
            {
                result.TCP_FLAG_FINSpecified = true;
                result.TCP_FLAG_FIN = (flagOn & TCPFlag.FIN) != 0 ? true : false;
            }

            if ((flagOn & TCPFlag.SYN) != 0 || (flagOff & TCPFlag.SYN) != 0)
            {
                result.TCP_FLAG_SYNSpecified = true;
                result.TCP_FLAG_SYN = (flagOn & TCPFlag.SYN) != 0 ? true : false;
            }

            if ((flagOn & TCPFlag.RST) != 0 || (flagOff & TCPFlag.RST) != 0)
            {
                result.TCP_FLAG_RSTSpecified = true;
                result.TCP_FLAG_RST = (flagOn & TCPFlag.RST) != 0 ? true : false;
            }

            if ((flagOn & TCPFlag.PUSH) != 0 || (flagOff & TCPFlag.PUSH) != 0)
            {
                result.TCP_FLAG_PUSHSpecified = true;
                result.TCP_FLAG_PUSH = (flagOn & TCPFlag.PUSH) != 0 ? true : false;
            }

            if ((flagOn & TCPFlag.ACK) != 0 || (flagOff & TCPFlag.ACK) != 0)
            {
                result.TCP_FLAG_ACKSpecified = true;
                result.TCP_FLAG_ACK = (flagOn & TCPFlag.ACK) != 0 ? true : false;
            }

            if ((flagOn & TCPFlag.URG) != 0 || (flagOff & TCPFlag.URG) != 0)
            {
                result.TCP_FLAG_URGSpecified = true;
                result.TCP_FLAG_URG = (flagOn & TCPFlag.URG) != 0 ? true : false;
            }

            if ((flagOn & TCPFlag.ECNE) != 0 || (flagOff & TCPFlag.ECNE) != 0)
            {
                result.TCP_FLAG_ECNESpecified = true;
                result.TCP_FLAG_ECNE = (flagOn & TCPFlag.ECNE) != 0 ? true : false;
            }

            if ((flagOn & TCPFlag.CWR) != 0 || (flagOff & TCPFlag.CWR) != 0)
            {
                result.TCP_FLAG_CWRSpecified = true;
                result.TCP_FLAG_CWR = (flagOn & TCPFlag.CWR) != 0 ? true : false;
            }

            if ((flagOn & TCPFlag.NS) != 0 || (flagOff & TCPFlag.NS) != 0)
            {
                result.TCP_FLAG_NSSpecified = true;
                result.TCP_FLAG_NS = (flagOn & TCPFlag.NS) != 0 ? true : false;
            }


            return result;
        }

        /// <summary>
        /// Reverses FromTCPFlagToAMTTCPFlag: each specified flag goes to flagOn when true and to
        /// flagOff when false, and unspecified flags appear in neither mask. Both outputs start at
        /// None, so the method only adds bits. A round trip keeps both masks, except that a flag
        /// set in both inputs comes back only in flagOn.
        /// </summary>
        public static void FromAMTTCPFlagToTCPFlag(CircuitBreakerInterface.CircuitBreakerIPLayeredTCPFlagsType AMTITCPFlag, out TCPFlag flagOn, out TCPFlag flagOff)
        {
            flagOn = TCPFlag.None;
            flagOff = TCPFlag.None;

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
        #endregion

        #region Policy Convert

        /// <summary>
        /// Builds a Policy from the policy info and a separate collection of filter infos; the
        /// filters are not read from the policy info itself. Each filter is converted in collection
        /// order with FromAMTFilterToUserFilter, so one unsupported filter throws and no policy is
        /// returned. The anti-spoofing level is derived from the policy's anti-spoofing object
        /// through GetAntiSoofingSupport.
        /// </summary>
        public static Policy FromAMTPolicyToPolicy(CircuitBreakerInterface.CircuitBreakerPolicyInfoType AMTPolicy, Collection<CircuitBreakerInterface.CircuitBreakerFilterInfoType> filtersCollection)
        {
            Policy policy = new Policy();
            policy.InstanceID = AMTPolicy.PolicyCreationHandle;
            // A null name leaves the Policy's own default name in place.
            if (AMTPolicy.Policy.PolicyName != null)
            {
                policy.Name = AMTPolicy.Policy.PolicyName;
            }
            policy.Precedence = AMTPolicy.Policy.PolicyPrecedence;
            policy.TxFilter = new PolicyFilter(AMTPolicy.Policy.DefaultTXFilter.ActionCount, AMTPolicy.Policy.DefaultTXFilter.ActionDrop, AMTPolicy.Policy.DefaultTXFilter.ActionEventOnMatch);
            policy.RxFilter = new PolicyFilter(AMTPolicy.Policy.DefaultRXFilter.ActionCount, AMTPolicy.Policy.DefaultRXFilter.ActionDrop, AMTPolicy.Policy.DefaultRXFilter.ActionEventOnMatch);
            policy.antiSpoofingSupport = GetAntiSoofingSupport(AMTPolicy.Policy.AntiSpoofingFilter);
            // Timeout is copied only when the service marks it as specified; otherwise the Policy
            // keeps its default.
            if (AMTPolicy.Policy.TimeoutSpecified)
            {
                policy.Timeout = AMTPolicy.Policy.Timeout;
            }
            // A fresh collection is created, so an empty filtersCollection yields a policy with an
            // empty Filters collection that is not null.
            policy.Filters = new Collection<UserFilter>();
            foreach (CircuitBreakerInterface.CircuitBreakerFilterInfoType AMTFilter in filtersCollection)
            {
                UserFilter filter = FromAMTFilterToUserFilter(AMTFilter);
                policy.Filters.Add(filter);
            }
            return policy;
        }

        /// <summary>
        /// Maps the two booleans of the anti-spoofing object to a support level: both true gives
        /// CountingAndEventOnMatch, count only gives Count and event only gives EventOnMatch. A
        /// null object, or one with both flags false, gives Off.
        /// </summary>
        public static AntiSpoofingSupport GetAntiSoofingSupport(CircuitBreakerInterface.CircuitBreakerAntiSpoofingFilterType antiSppfingFilter)
        {
            if (antiSppfingFilter != null)
            {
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
        /// Reverses GetAntiSoofingSupport: Off returns null, so the caller gets no anti-spoofing
        /// object. A value that none of the branches below covers returns an object with both flags
        /// false, which reads back as Off.
        /// </summary>
        public static CircuitBreakerInterface.CircuitBreakerAntiSpoofingFilterType GetAntiSpoofingFilter(AntiSpoofingSupport antiSppfingFilter)
        {
            if (AntiSpoofingSupport.Off == antiSppfingFilter)
            {
                return null;
            }

            CircuitBreakerInterface.CircuitBreakerAntiSpoofingFilterType AMTantiSppfingFilter = new CircuitBreakerInterface.CircuitBreakerAntiSpoofingFilterType();

            if (AntiSpoofingSupport.CountingAndEventOnMatch == antiSppfingFilter)
            {
                AMTantiSppfingFilter.ActionCount = AMTantiSppfingFilter.ActionEventOnMatch = true;
            }
            else if (AntiSpoofingSupport.Count == antiSppfingFilter)
            {
                AMTantiSppfingFilter.ActionCount = true;
                AMTantiSppfingFilter.ActionEventOnMatch = false;
            }
            else if (AntiSpoofingSupport.EventOnMatch == antiSppfingFilter)
            {
                AMTantiSppfingFilter.ActionCount = false;
                AMTantiSppfingFilter.ActionEventOnMatch = true;
            }

            return AMTantiSppfingFilter;
        }
        #endregion

        #region MySelf Function Member

        /// <summary>
        /// Sets IP version, address, mask and header direction on a filter that must already be an
        /// IPFilter. An Item of the IPv4 type gives IPv4, and any other Item is cast to the IPv6
        /// type. When the address descriptor is null only the version is set, the same case the
        /// forward path produces for a filter with no address.
        /// </summary>
        public static void InitializeUserFilter_IPPacket(CircuitBreakerInterface.CircuitBreakerIPPacketType AMTIPPacket, ref UserFilter ipFilter)
        {
            if (AMTIPPacket.Item is CircuitBreakerInterface.CircuitBreakerIPv4Type)
            {
                CircuitBreakerInterface.CircuitBreakerIPv4Type AMTIPv4Packet = new CircuitBreakerInterface.CircuitBreakerIPv4Type();
                // Only the descriptor is taken from the service object; the new IPv4 object is
                // just a local holder for it.
                AMTIPv4Packet.IPv4Desc = ((CircuitBreakerInterface.CircuitBreakerIPv4Type)AMTIPPacket.Item).IPv4Desc;
                ((ipFilter as IPFilter)).IpVersion = IPVersion.IPv4;
                // IPAddress.Parse throws on text it cannot read, and the exception passes out of
                // the whole filter conversion. The direction number is cast straight to
                // HeaderIPAddress.
                if (AMTIPv4Packet.IPv4Desc != null)
                {
                    ((ipFilter as IPFilter)).IPAddress = IPAddress.Parse(AMTIPv4Packet.IPv4Desc.Address);
                    ((ipFilter as IPFilter)).IPMask = IPAddress.Parse(AMTIPv4Packet.IPv4Desc.AddressMask);
                    ((ipFilter as IPFilter)).IPHeaderAddress = (HeaderIPAddress)AMTIPv4Packet.IPv4Desc.IPAddressDirection;
                }
            }
            else
            {
                CircuitBreakerInterface.CircuitBreakerIPv6Type AMTIPv6Packet = new CircuitBreakerInterface.CircuitBreakerIPv6Type();
                AMTIPv6Packet.IPv6Desc = ((CircuitBreakerInterface.CircuitBreakerIPv6Type)AMTIPPacket.Item).IPv6Desc;
                ((ipFilter as IPFilter)).IpVersion = IPVersion.IPv6;
                if (AMTIPv6Packet.IPv6Desc != null)
                {
                    ((ipFilter as IPFilter)).IPAddress = IPAddress.Parse(AMTIPv6Packet.IPv6Desc.Address);
                    ((ipFilter as IPFilter)).IPMask = IPAddress.Parse(AMTIPv6Packet.IPv6Desc.AddressMask);
                    ((ipFilter as IPFilter)).IPHeaderAddress = (HeaderIPAddress)AMTIPv6Packet.IPv6Desc.IPAddressDirection;
                }
            }
        }

        /// <summary>
        /// Copies the members every filter shares: creation handle as InstanceID, the name when it
        /// is not null, profile, direction and event flag. EventsPerSecond is read from
        /// FilterProfileData only when the profile is RateLimit, the same rule the forward
        /// conversion uses when writing it.
        /// </summary>
        public static void InitializeUserFilter_BasicMember(CircuitBreakerInterface.CircuitBreakerFilterInfoType AMTFilter, ref UserFilter filter)
        {
            filter.InstanceID = AMTFilter.FilterCreationHandle;
            if (AMTFilter.Filter.FilterName != null)
            {
                filter.Name = AMTFilter.Filter.FilterName;
            }
            filter.Profile = (FilterType)AMTFilter.Filter.FilterProfile;
            if (AMTFilter.Filter.FilterProfile == (ushort)FilterType.RateLimit)
            {
                filter.EventsPerSecond = AMTFilter.Filter.FilterProfileData;
            }
            filter.Direction = (FilterDirection)AMTFilter.Filter.FilterDirection;
            filter.CreateEvent = AMTFilter.Filter.ActionEventOnMatch;
        }

        /// <summary>
        /// Fills the port part of a filter that must already be a TransportLayerFilter. A source or
        /// destination range sets that header side, with Port1 and Port2 as min and max, and a
        /// simple port sets Both, with Port1 as the source port and Port2 as the destination port.
        /// A null port object clears PortFilterExists, and a non-null one with another
        /// ItemElementName changes nothing.
        /// </summary>
        public static void InitializeUserFilter_TransportLayer(CircuitBreakerInterface.CircuitBreakerIPLayeredPortType layeredPort, ref UserFilter transportLayerFilter)
        {
            if (layeredPort != null)
            {
                if (CircuitBreakerInterface.ItemChoiceType.IPLayeredPortRangeSource == layeredPort.ItemElementName)
                {
                    ((transportLayerFilter as TransportLayerFilter)).PortFilterExists = true;
                    ((transportLayerFilter as TransportLayerFilter)).HeaderPortAddress = HeaderPortAddresses.Source;
                    ((transportLayerFilter as TransportLayerFilter)).Port1 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType)layeredPort.Item).PortMin;
                    ((transportLayerFilter as TransportLayerFilter)).Port2 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType)layeredPort.Item).PortMax;
                }
                else if (CircuitBreakerInterface.ItemChoiceType.IPLayeredPortRangeDestination == layeredPort.ItemElementName)
                {
                    ((transportLayerFilter as TransportLayerFilter)).PortFilterExists = true;
                    ((transportLayerFilter as TransportLayerFilter)).HeaderPortAddress = HeaderPortAddresses.Destination;
                    ((transportLayerFilter as TransportLayerFilter)).Port1 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType)layeredPort.Item).PortMin;
                    ((transportLayerFilter as TransportLayerFilter)).Port2 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType)layeredPort.Item).PortMax;
                }
                else if (CircuitBreakerInterface.ItemChoiceType.IPLayeredPortSimple == layeredPort.ItemElementName)
                {
                    ((transportLayerFilter as TransportLayerFilter)).PortFilterExists = true;
                    ((transportLayerFilter as TransportLayerFilter)).HeaderPortAddress = HeaderPortAddresses.Both;
                    ((transportLayerFilter as TransportLayerFilter)).Port1 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortSimpleType)layeredPort.Item).SourcePort;
                    ((transportLayerFilter as TransportLayerFilter)).Port2 = ((CircuitBreakerInterface.CircuitBreakerIPLayeredPortSimpleType)layeredPort.Item).DestinationPort;
                }
            }
            else
            {
                ((transportLayerFilter as TransportLayerFilter)).PortFilterExists = false;
            }
        }

        /// <summary>
        /// Builds the IP part: the IPv4 type when IpVersion is IPv4, and the IPv6 type for any
        /// other version. Address and mask are written as their ToString text, which
        /// InitializeUserFilter_IPPacket parses back with IPAddress.Parse.
        /// </summary>
        public static CircuitBreakerInterface.CircuitBreakerIPPacketType InitializeAMTFilter_IPPacket(IPFilter ipFilter)
        {
            CircuitBreakerInterface.CircuitBreakerIPPacketType AMTIPPacket = new CircuitBreakerInterface.CircuitBreakerIPPacketType();

            if (IPVersion.IPv4 == ipFilter.IpVersion)
            {
                CircuitBreakerInterface.CircuitBreakerIPv4Type IPv4packet = new CircuitBreakerInterface.CircuitBreakerIPv4Type();
                // With no address the descriptor stays null, so the reverse conversion sets only
                // the version and leaves address, mask and direction alone.
                if (ipFilter.IPAddress != null)
                {
                    IPv4packet.IPv4Desc = new CircuitBreakerInterface.CircuitBreakerIPv4AddressAndMaskType();
                    IPv4packet.IPv4Desc.Address = ipFilter.IPAddress.ToString();
                    IPv4packet.IPv4Desc.AddressMask = ipFilter.IPMask.ToString();
                    // Direction is stored as 0 for Source and 1 for every other header side, while
                    // the reverse path casts the stored number straight to HeaderIPAddress.
                    IPv4packet.IPv4Desc.IPAddressDirection = (HeaderIPAddress.Source == ipFilter.IPHeaderAddress ? (UInt16)0 : (UInt16)1);
                }
                else
                {
                    IPv4packet.IPv4Desc = null;
                }
                AMTIPPacket.Item = IPv4packet;
            }
            else
            {
                CircuitBreakerInterface.CircuitBreakerIPv6Type IPv6packet = new CircuitBreakerInterface.CircuitBreakerIPv6Type();
                if (ipFilter.IPAddress != null)
                {
                    IPv6packet.IPv6Desc = new CircuitBreakerInterface.CircuitBreakerIPv6AddressAndMaskType();
                    IPv6packet.IPv6Desc.Address = ipFilter.IPAddress.ToString();
                    IPv6packet.IPv6Desc.AddressMask = ipFilter.IPMask.ToString();
                    IPv6packet.IPv6Desc.IPAddressDirection = (HeaderIPAddress.Source == ipFilter.IPHeaderAddress ? (UInt16)0 : (UInt16)1);
                }
                else
                {
                    IPv6packet.IPv6Desc = null;
                }
                AMTIPPacket.Item = IPv6packet;
            }

            return AMTIPPacket;
        }

        /// <summary>
        /// Builds the port part for TCP and UDP packets. When the filter is not a
        /// TransportLayerFilter or has no port filter, the method returns an empty object with no
        /// Item instead of null. Source and Destination make a range with Port1 as min and Port2 as
        /// max, and any other header side makes a simple pair of source and destination ports.
        /// </summary>
        public static CircuitBreakerInterface.CircuitBreakerIPLayeredPortType InitializeAMTFilter_TransportLayer(IPFilter ipFilter)
        {
            CircuitBreakerInterface.CircuitBreakerIPLayeredPortType AMTtransportLayer = new CircuitBreakerInterface.CircuitBreakerIPLayeredPortType();
            TransportLayerFilter transportLayerFilter = ipFilter as TransportLayerFilter;

            if (transportLayerFilter != null && transportLayerFilter.PortFilterExists)
            {
                if (HeaderPortAddresses.Source == transportLayerFilter.HeaderPortAddress)
                {
                    CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType item = new CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType();
                    // If Port1 or Port2 holds a value above 65535, the ushort cast in an unchecked
                    // context keeps only the low 16 bits, so 70000 becomes 4464.
                    item.PortMin = (ushort)transportLayerFilter.Port1;
                    item.PortMax = (ushort)transportLayerFilter.Port2;
                    AMTtransportLayer.ItemElementName = CircuitBreakerInterface.ItemChoiceType.IPLayeredPortRangeSource;
                    AMTtransportLayer.Item = item;
                }
                else if (HeaderPortAddresses.Destination == transportLayerFilter.HeaderPortAddress)
                {
                    CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType item = new CircuitBreakerInterface.CircuitBreakerIPLayeredPortRangeType();
                    item.PortMin = (ushort)transportLayerFilter.Port1;
                    item.PortMax = (ushort)transportLayerFilter.Port2;
                    AMTtransportLayer.ItemElementName = CircuitBreakerInterface.ItemChoiceType.IPLayeredPortRangeDestination;
                    AMTtransportLayer.Item = item;
                }
                else
                {
                    // Both, or any other header side, uses the simple type, and
                    // InitializeUserFilter_TransportLayer reads that type back as Both.
                    CircuitBreakerInterface.CircuitBreakerIPLayeredPortSimpleType item = new CircuitBreakerInterface.CircuitBreakerIPLayeredPortSimpleType();
                    item.SourcePort = (ushort)transportLayerFilter.Port1;
                    item.DestinationPort = (ushort)transportLayerFilter.Port2;
                    AMTtransportLayer.ItemElementName = CircuitBreakerInterface.ItemChoiceType.IPLayeredPortSimple;
                    AMTtransportLayer.Item = item;
                }
            }

            return AMTtransportLayer;
        }
        #endregion
    }
}
