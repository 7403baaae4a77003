using System.Net;

namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// A System Defense filter. Filters compare by value: the same runtime type and equal fields,
    /// the device InstanceID not included.
    /// </summary>
    public abstract class Filter
    {
        /// <summary>
        /// Gets or sets the filter name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Returns whether obj is a filter of the same runtime type with equal fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            Filter other = obj as Filter;
            return other != null && other.GetType() == GetType() && other.Name == Name;
        }

        /// <summary>
        /// Returns a hash code made of the runtime type and the name.
        /// </summary>
        public override int GetHashCode()
        {
            return GetType().GetHashCode() ^ (Name == null ? 0 : Name.GetHashCode());
        }
    }

    /// <summary>
    /// A filter that the device creates for each policy.
    /// </summary>
    public abstract class SystemFilter : Filter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SystemFilter"/> class.
        /// </summary>
        /// <param name="name">The filter name.</param>
        protected SystemFilter(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// The anti-spoofing filter of a policy.
    /// </summary>
    public class AntiSpoofingFilter : SystemFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AntiSpoofingFilter"/> class.
        /// </summary>
        /// <param name="name">The filter name.</param>
        public AntiSpoofingFilter(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Gets or sets the anti-spoofing behaviour.
        /// </summary>
        public AntiSpoofingSupport AntiSpoofSupport { get; set; }

        /// <summary>
        /// Returns whether obj is an equal anti-spoofing filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj) && ((AntiSpoofingFilter)obj).AntiSpoofSupport == AntiSpoofSupport;
        }

        /// <summary>
        /// Returns the hash code of the filter.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// The default (else) filter of a policy in one direction.
    /// </summary>
    public class DefaultPolicyFilter : SystemFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultPolicyFilter"/> class.
        /// </summary>
        /// <param name="name">The filter name.</param>
        public DefaultPolicyFilter(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Gets or sets the default behaviour.
        /// </summary>
        public PolicyFilter Filter { get; set; }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        public FilterDirection Direction { get; set; }

        /// <summary>
        /// Returns whether obj is an equal default filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
            {
                return false;
            }
            DefaultPolicyFilter other = (DefaultPolicyFilter)obj;
            return other.Filter == Filter && other.Direction == Direction;
        }

        /// <summary>
        /// Returns the hash code of the filter.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A filter that the user defines in a policy.
    /// </summary>
    public abstract class UserFilter : Filter
    {
        /// <summary>
        /// Gets or sets the device handle of the filter.
        /// </summary>
        public uint InstanceID { get; set; }

        /// <summary>
        /// Gets or sets what the filter does with a matching packet.
        /// </summary>
        public FilterType Profile { get; set; }

        /// <summary>
        /// Gets or sets the rate of a rate limit filter.
        /// </summary>
        public uint EventsPerSecond { get; set; }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        public FilterDirection Direction { get; set; }

        /// <summary>
        /// Gets or sets whether a match creates an event.
        /// </summary>
        public bool CreateEvent { get; set; }

        /// <summary>
        /// Returns a copy of this filter of the same runtime type.
        /// </summary>
        public UserFilter Clone()
        {
            // Every field is a value, a string or an IPAddress, which is not changed in place.
            return (UserFilter)MemberwiseClone();
        }

        /// <summary>
        /// Returns whether obj is an equal user filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
            {
                return false;
            }
            UserFilter other = (UserFilter)obj;
            return other.Profile == Profile && other.EventsPerSecond == EventsPerSecond &&
                other.Direction == Direction && other.CreateEvent == CreateEvent;
        }

        /// <summary>
        /// Returns the hash code of the filter.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A filter on the IP header.
    /// </summary>
    public class IPFilter : UserFilter
    {
        /// <summary>
        /// Gets or sets the IP version.
        /// </summary>
        public IPVersion IpVersion { get; set; }

        /// <summary>
        /// Gets or sets which address of the header is matched.
        /// </summary>
        public HeaderIPAddress IPHeaderAddress { get; set; }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// Gets or sets the address mask.
        /// </summary>
        public IPAddress IPMask { get; set; }

        /// <summary>
        /// Returns whether obj is an equal IP filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
            {
                return false;
            }
            IPFilter other = (IPFilter)obj;
            return other.IpVersion == IpVersion && other.IPHeaderAddress == IPHeaderAddress &&
                Equals(other.IPAddress, IPAddress) && Equals(other.IPMask, IPMask);
        }

        /// <summary>
        /// Returns the hash code of the filter.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// An IP filter on a protocol other than TCP and UDP.
    /// </summary>
    public class ProtocolFilter : IPFilter
    {
        /// <summary>
        /// Gets or sets the IP protocol number.
        /// </summary>
        public byte ProtocolID { get; set; }

        /// <summary>
        /// Returns whether obj is an equal protocol filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj) && ((ProtocolFilter)obj).ProtocolID == ProtocolID;
        }

        /// <summary>
        /// Returns the hash code of the filter.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// An IP filter on a transport protocol with ports.
    /// </summary>
    public abstract class TransportLayerFilter : IPFilter
    {
        /// <summary>
        /// Gets or sets whether the ports are matched.
        /// </summary>
        public bool PortFilterExists { get; set; }

        /// <summary>
        /// Gets or sets which ports are matched.
        /// </summary>
        public HeaderPortAddresses HeaderPortAddress { get; set; }

        /// <summary>
        /// Gets or sets the first port: the range start, or the source port for Both.
        /// </summary>
        public int Port1 { get; set; }

        /// <summary>
        /// Gets or sets the second port: the range end, or the destination port for Both.
        /// </summary>
        public int Port2 { get; set; }

        /// <summary>
        /// Returns whether obj is an equal transport layer filter; the ports count only when
        /// PortFilterExists is set.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
            {
                return false;
            }
            TransportLayerFilter other = (TransportLayerFilter)obj;
            return other.PortFilterExists == PortFilterExists &&
                (!PortFilterExists || (other.HeaderPortAddress == HeaderPortAddress && other.Port1 == Port1 && other.Port2 == Port2));
        }

        /// <summary>
        /// Returns the hash code of the filter.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A TCP filter.
    /// </summary>
    public class TCPFilter : TransportLayerFilter
    {
        /// <summary>
        /// Gets or sets the flags that must be set.
        /// </summary>
        public TCPFlag FlagsOn { get; set; }

        /// <summary>
        /// Gets or sets the flags that must be clear.
        /// </summary>
        public TCPFlag FlagsOff { get; set; }

        /// <summary>
        /// Returns whether obj is an equal TCP filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
            {
                return false;
            }
            TCPFilter other = (TCPFilter)obj;
            return other.FlagsOn == FlagsOn && other.FlagsOff == FlagsOff;
        }

        /// <summary>
        /// Returns the hash code of the filter.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A UDP filter.
    /// </summary>
    public class UDPFilter : TransportLayerFilter
    {
    }

    /// <summary>
    /// A filter on the Ethernet (802.1) header.
    /// </summary>
    public class EthernetFilter : UserFilter
    {
        /// <summary>
        /// Gets or sets the Ethernet protocol number.
        /// </summary>
        public ushort ProtocolID { get; set; }

        /// <summary>
        /// Returns whether obj is an equal Ethernet filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj) && ((EthernetFilter)obj).ProtocolID == ProtocolID;
        }

        /// <summary>
        /// Returns the hash code of the filter.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
