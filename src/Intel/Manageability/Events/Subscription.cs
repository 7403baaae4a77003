using Intel.Manageability.CertificateManagement;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Utils; 
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Intel.Manageability.Events
{
    /// <summary>
    ///     Filter class
    /// </summary>
    public class Filter : IEquatable<Filter>
    {
        private byte _EventSeverity;   

        internal uint handle;
        /// <summary>
        ///     Advanced filter constructor
        /// </summary>
        /// <param name="deviceAddress">Device event is coming from</param>
        /// <param name="eventSensorType">Event type of sensor that triggered the event</param>
        /// <param name="eventOffset">Event offset in event sensor</param>
        /// <param name="eventSourceType">Source physical device</param>
        /// <param name="eventSeverity">Event severity</param>
        /// <param name="sensorNumber">Unique sensor number</param>
        /// <param name="entity">Entity ID for requested entity instance's device</param>
        /// <param name="entityInstance">Instance of a device</param>
        /// <param name="policyID">ID of the policy that caused the event</param>
        /// <param name="eventType">Event generator type</param>
        public Filter(byte deviceAddress, byte eventSensorType, byte eventOffset, byte eventSourceType, byte eventSeverity,
            byte sensorNumber, byte entity, byte entityInstance, byte policyID, byte eventType)
        {  
            EnableFilter = true;           
            LogOnEvent = false;

            DeviceAddress = deviceAddress;
            EventSensorType = eventSensorType;
            EventOffset = eventOffset;
            EventSourceType = eventSourceType;
            EventSeverity = eventSeverity;
            SensorNumber = sensorNumber;
            Entity = entity;
            EntityInstance = entityInstance;
            SendAlert = true;
            EventType = eventType;

            // PolicyID is accepted only from 18 to 49, since both bounds are exclusive. This check
            // runs last, so every other property is already assigned when it throws.
            if (policyID > 17 && policyID < 50)
            {
                PolicyID = policyID;
            }
            else
            {
                throw new ManageabilityIllegalInputException("Wrong value. policy ID value should be between 18 and 50");
            }           
        }

         /// <summary>
         /// This constructor takes the enable, log and alert flags from the caller and skips the
         /// PolicyID range check. Severity is still validated by its setter.
         /// </summary>
         internal Filter(byte deviceAddress, byte eventSensorType, byte eventOffset, byte eventSourceType, byte eventSeverity,
            byte sensorNumber, byte entity, byte entityInstance, byte policyID, byte eventType, bool enableFilter, bool logOnEvent, bool sendAlert)
        {
            EnableFilter = enableFilter;
            LogOnEvent = logOnEvent;
            DeviceAddress = deviceAddress;
            EventSensorType = eventSensorType;
            EventOffset = eventOffset;
            EventSourceType = eventSourceType;
            EventSeverity = eventSeverity;
            SensorNumber = sensorNumber;
            Entity = entity;
            EntityInstance = entityInstance;
            SendAlert = sendAlert;
            EventType = eventType;
            PolicyID = policyID;
        }

        /// <summary>
        ///     Advanced filter constructor
        /// </summary>
        /// <param name="filterName">Get data from know filter list</param>
        public Filter(string filterName)
        {                     
            EnableFilter = true;
            LogOnEvent = false;

            // Every value comes from the known filter list entry for filterName, and PolicyID is
            // not range-checked here. Severity still goes through its validating setter.
            DeviceAddress = EventsValues.EventsList[filterName].FilterValues.DeviceAddress; 
            EventSensorType = EventsValues.EventsList[filterName].FilterValues.EventSensorType; 
            EventOffset = EventsValues.EventsList[filterName].FilterValues.EventOffset; 
            EventSourceType = EventsValues.EventsList[filterName].FilterValues.EventSourceType; 
            EventSeverity = EventsValues.EventsList[filterName].FilterValues.EventSeverity; 
            SensorNumber = EventsValues.EventsList[filterName].FilterValues.SensorNumber; 
            Entity = EventsValues.EventsList[filterName].FilterValues.Entity; 
            EntityInstance = EventsValues.EventsList[filterName].FilterValues.EntityInstance; 
            SendAlert = true; 
            EventType = EventsValues.EventsList[filterName].FilterValues.EventType; 
            PolicyID = EventsValues.EventsList[filterName].FilterValues.PolicyID; 
        }

        /// <summary>
        ///     PolicyID
        /// </summary>
        public byte PolicyID { get; set; }        

        internal bool EnableFilter { get; private set; }
        
        /// <summary>
        ///     Status value for log on event flag any updates occur at run-time
        /// </summary>
        public bool LogOnEvent { get; internal set; }

        /// <summary>
        ///     Device event is coming from
        /// </summary>
        public byte DeviceAddress { get; private set; }

        /// <summary>
        ///     Event type of sensor that triggered the event
        /// </summary>
        public byte EventSensorType { get; private set; }

        /// <summary>
        ///     Event offset in event sensor
        /// </summary>
        public byte EventOffset { get; private set; }

        /// <summary>
        ///     Source physical device
        /// </summary>
        public byte EventSourceType { get; private set; }

        /// <summary>
        ///     Event severity
        /// </summary>
        public byte EventSeverity
        {
            get
            {              
                return _EventSeverity;
            }

            private set
            {
                // Severity is restricted to 0 through 4, 8 or 16. Because the setter is private
                // and every constructor assigns through it, no Filter can hold any other severity.
                if ((value >= 0 && value < 5) || (value == 8 || value == 16))
                {              
                   _EventSeverity = value;
                }
                else
                {
                  throw new ManageabilityIllegalInputException("Illegal value. eventSeverity value should be between 0 and 4 or 8 or 16");
                }
            }
        }

        /// <summary>
        ///     Event generator type
        /// </summary>
        public byte EventType { get; private set; } 

        /// <summary>
        ///     Unique sensor number
        /// </summary>
        public byte SensorNumber { get; private set; }

        /// <summary>
        ///     Entity ID for requested entity instance's device
        /// </summary>
        public byte Entity { get; private set; }

        /// <summary>
        ///     Instance of a device
        /// </summary>
        public byte EntityInstance { get; private set; }

        /// <summary>
        ///     Status of an alert on an event flag
        /// </summary>
        public bool SendAlert { get; private set; }

        /// <summary>
        ///     Equals method for comparing filters
        /// </summary>
        /// <param name="other">Other filter</param>
        /// <returns>True, if the filters are equal</returns>
        public bool Equals(Filter other)
        {
          
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Only the ten event fields and PolicyID take part. EnableFilter, LogOnEvent,
            // SendAlert and handle are ignored, so filters that differ only in those flags compare
            // equal.
            return other.PolicyID == PolicyID &&
                other.EntityInstance == EntityInstance &&
                other.Entity == Entity &&
                other.SensorNumber == SensorNumber &&               
                other.EventType == EventType &&
                other.EventSeverity == EventSeverity &&
                other.EventSourceType == EventSourceType &&
                other.EventOffset == EventOffset &&
                other.EventSensorType == EventSensorType &&
                other.DeviceAddress == DeviceAddress;
        }

        /// <summary>
        /// Equals for equating Filters
        /// </summary>
        /// <param name="obj">Other object</param>
        /// <returns>True, if the objects are equals</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact type must match, so an instance of a derived type never equals a Filter.
            if (obj.GetType() != typeof(Filter))
            {
                return false;
            }

            return Equals((Filter)obj);
        }

        /// <summary>
        /// To get object hash code
        /// </summary>
        /// <returns>Object hash code</returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // This hashes the same fields that Equals compares, which keeps equal filters
                // hashing alike. The unchecked block lets the multiply by 397 wrap instead of
                // throwing on overflow.
                int hashCode = PolicyID.GetHashCode();
                hashCode = (hashCode * 397) ^ EntityInstance.GetHashCode();
                hashCode = (hashCode * 397) ^ Entity.GetHashCode();
                hashCode = (hashCode * 397) ^ SensorNumber.GetHashCode();              
                hashCode = (hashCode * 397) ^ EventType.GetHashCode();
                hashCode = (hashCode * 397) ^ EventSeverity.GetHashCode();
                hashCode = (hashCode * 397) ^ EventSourceType.GetHashCode();
                hashCode = (hashCode * 397) ^ EventOffset.GetHashCode();
                hashCode = (hashCode * 397) ^ EventSensorType.GetHashCode();
                hashCode = (hashCode * 397) ^ DeviceAddress.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="left">First configuration to check</param>
        /// <param name="right">Second configuration to check</param>
        /// <returns>True, if both configurations are equal</returns>
        public static bool operator ==(Filter left, Filter right)
        {
            // The static object.Equals handles null on either side before calling the virtual
            // Equals. Writing left == right here would call this operator again.
            return Equals(left, right);
        }

        /// <summary>
        /// Inequality operator
        /// </summary>
        /// <param name="left">First configuration to check</param>
        /// <param name="right">Second configuration to check</param>
        /// <returns>True, one or both configurations are different</returns>
        public static bool operator !=(Filter left, Filter right)
        {
            return !Equals(left, right);
        }
    }

    /// <summary>
    ///     Subscription class
    /// </summary>
    public class Subscription
    {
        private string listenerAddress;
        private int presenceInterval;

        /// <summary>
        ///     Events subscribe constructor
        /// </summary>
        /// <param name="listenerAddress">Listener address</param>
        /// <param name="filter">Filter for events</param>
        /// <param name="senderIDType">Sender's ID type</param>
        /// <param name="deliveryMode">Delivery mode</param>
        public Subscription(string listenerAddress, FilterName filter, SenderIDType senderIDType, 
            DeliveryMode deliveryMode)
        {                     
            // The setter validates the address, so an empty, non-http(s) or port-less address
            // throws before any other field is set.
            ListenerAddress = listenerAddress;
            Filter = filter;
            DeliveryMode = deliveryMode;
            SenderIDType = senderIDType;
            SenderIDPlacing = SenderIDPlacing.ReferenceParameter;
        }

        /// <summary>
        ///     Events subscribe constructor
        /// </summary>
        /// <param name="listenerAddress">Listener address</param>
        /// <param name="filter">Filter for events</param>
        /// <param name="sender">Sender ID</param>
        /// <param name="deliveryMode">Delivery mode</param>
        public Subscription(string listenerAddress, FilterName filter, string sender, DeliveryMode deliveryMode)
        {
            ListenerAddress = listenerAddress;
            Filter = filter;
            DeliveryMode = deliveryMode;
            SenderString = sender;
            SenderIDPlacing = SenderIDPlacing.ReferenceParameter;            
        }

        /// <summary>
        ///     Events subscribe constructor
        /// </summary>
        /// <param name="listenerAddress">Listener address</param>
        /// <param name="filter">Filter for events</param>
        /// <param name="senderIDType">Sender's ID type</param>
        public Subscription(string listenerAddress, FilterName filter, SenderIDType senderIDType)
        {          
            ListenerAddress = listenerAddress;
            Filter = filter;
            DeliveryMode = DeliveryMode.Push;
            SenderIDType = senderIDType;
            SenderIDPlacing = SenderIDPlacing.ReferenceParameter;
        }

        /// <summary>
        ///     Events subscribe constructor
        /// </summary>
        /// <param name="listenerAddress">Listener address</param>
        /// <param name="filter">Filter for events</param>
        /// <param name="sender">Sender ID</param>     
        public Subscription(string listenerAddress, FilterName filter, string sender)
        {           
            ListenerAddress = listenerAddress;
            Filter = filter;
            DeliveryMode = DeliveryMode.Push;
            SenderString = sender;
            SenderIDPlacing = SenderIDPlacing.ReferenceParameter;
        }

        internal SenderIDType SenderIDType { get; private set; }
        internal string SenderString { get; private set; }

        /// <summary>
        ///     Listener address or host name
        /// </summary>
        public string ListenerAddress
        {
            get
            {
                return listenerAddress;
            }
            private set
            {
                if (ValidateAddress(value))
                {
                    listenerAddress = value;
                }
                else
                {
                    throw new ManageabilityIllegalInputException("Listener address is not a valid IP address or FQDN");
                }
            }
        }

        /// <summary>
        ///     Client's ID or host name
        /// </summary>
        public string Sender { get; internal set; }

        /// <summary>
        ///     Filter
        /// </summary>
        public FilterName Filter { get; private set; }

        /// <summary>
        ///     Delivery mode
        /// </summary>
        public DeliveryMode DeliveryMode { get; private set; }

        /// <summary>
        ///     Presence interval
        /// </summary>
        public int PresenceInterval
        {
            get
            {
                return presenceInterval;
            }
            set
            {
                // A presence interval is allowed only when Filter is the default value or All.
                // This check depends on Filter having been set by a constructor first.
                if (Filter != default(FilterName) && Filter != FilterName.All)
                {
                    throw new WSEventsManageabilityException("The PresenceInterval can be set only in filter of all or ME_Presence", "PresenceInterval",
                        string.Empty, WSEventsFailures.InvalidParameter,
                        string.Empty);
                }

                // Zero disables presence reporting. Any other value below 15 is rejected, while 15
                // and above, including very large values, are stored as given.
                if (value != 0 && value < 15)
                {
                    throw new WSEventsManageabilityException("The presence interval must be bigger than 15 or 0 - disable", "PresenceInterval",
                       string.Empty, WSEventsFailures.InvalidParameter,
                       string.Empty);
                }

                presenceInterval = value; 
            }
        }

        /// <summary>
        ///     Sender's ID Placing in the event subscriber
        /// </summary>
        public SenderIDPlacing SenderIDPlacing { get; set; }

        /// <summary>
        /// This helper accepts ASCII letters, digits and the characters - _ / #. Nothing calls
        /// it.
        /// </summary>
        private static bool LegalHostnameChar(char c)
        {
            if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9')
            {
                return true;
            }
         
             switch (c)
            {
                case '-':
                case '_':
                case '/':
                case '#':
                    return true;
            }

            return false;
        }

        private bool ValidateAddress(string listenerAddr)
        {
            // This check comes first, so null or empty input throws rather than reaching the Split
            // below.
            if ((string.IsNullOrEmpty(listenerAddr)))
            {
                throw new WSEventsManageabilityException("The address of the subscription must specified.", string.Empty,
                    string.Empty, WSEventsFailures.InvalidParameter, string.Empty);
            }

            if ((!listenerAddr.StartsWith("http://", StringComparison.Ordinal))
              && (!listenerAddr.StartsWith("https://", StringComparison.Ordinal)))
            {
                throw new WSEventsManageabilityException("The address of the subscription must begin with 'http://'.", string.Empty,
                    string.Empty, WSEventsFailures.InvalidParameter, string.Empty);
            }                    

            var address = listenerAddr.Split('/')[2];
          
            string[] listener;

            // A bracketed IPv6 host is split at ']'. For example, "[::1]:8080" yields "[::1" and
            // ":8080", and Substring(1) drops the leading colon, leaving "8080".
            if (address.Contains("]"))
            {
                listener = address.Split(']');
                listener[1] = listener[1].Substring(1);
            }
            else
            {
                listener = address.Split(':');
            }

            // Fewer than two parts means no port separator was found, so an address without an
            // explicit port is rejected.
            if (listener.Length < 2)
            {
                return false;
            }

            try
            {
                // The IPv6 check receives the host and port text up to its last colon, for example
                // "[::1]" from "[::1]:8080", rather than listener[0].
                if (!Utils.Utils.ValidateFQDN(listener[0]) && !Utils.Utils.ValidateIPv4(listener[0]) &&
                           !Utils.Utils.ValidateIP6(address.Substring(0, address.LastIndexOf(":", StringComparison.Ordinal))))
                {
                       return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    ///     Events subscription authentication method - Digest authentication
    /// </summary>
    public class DigestAuthentication
    {        
        /// <summary>
        ///     Digest authentication constructor
        /// </summary>
        /// <param name="userName">Client's username</param>
        /// <param name="password">Client's password</param>        
        public DigestAuthentication(string userName, string password)
        {              
            UserName = userName;
            Password = password;           
        }

        /// <summary>
        ///     Client's username 
        /// </summary>
        public string UserName { get; private set; }

        /// <summary>
        ///     Client's password
        /// </summary>
        public string Password { get; private set; }
    }
}
