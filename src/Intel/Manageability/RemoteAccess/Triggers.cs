namespace Intel.Manageability.RemoteAccess
{
    using System;
    using System.Collections.Generic;
    using Intel.Manageability.Exceptions;

    /// <summary>
    /// The Tunnel interval values to enable a daily interval (even number of minutes past midnight)
    /// </summary>
    public struct DailyInterval
    {
        /// <summary>
        /// The minutes
        /// </summary>
        private uint _minutes;

        /// <summary>
        /// Hours in 24 hour format
        /// </summary>
        private uint _hours;

        /// <summary>
        /// The minutes past given number of hours.
        /// </summary>
        public uint Minutes
        {
            get
            {
                return _minutes;
            }
            set
            {
                // The value is unsigned, so only the upper bound of 59 can fail.
                if (value >= 0 && value <= 59)
                {
                    _minutes = value;
                }
                else
                    throw new ManageabilityIllegalInputException("Minutes value must be between 0 and 59");
            }
        }

        /// <summary>
        /// Hours in 24 hour format
        /// </summary>
        public uint Hour
        {
            get
            {
                return _hours;
            }
            set
            {
                // Valid hours are 0 to 23. For example, 13:30 is new DailyInterval(13, 30).
                if (value >= 0 && value <= 23)
                {
                    _hours = value;
                }
                else
                    throw new ManageabilityIllegalInputException("Hours value must be between 0 and 23");
            }
        }

        /// <summary>
        /// Constructs a DailyInterval object.
        /// </summary>
        /// <param name="hours">Hour in 24 hour format</param>
        /// <param name="minutes">Minutes past given number of hours</param>
        public DailyInterval(uint hours, uint minutes)
            : this()
        {
            // Hour is assigned before Minutes, so when both are invalid the hours error is the one
            // thrown.
            Hour = hours;
            Minutes = minutes;
        }

        public bool Equals(DailyInterval other)
        {
            return other._minutes == _minutes && other._hours == _hours;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj.GetType() != typeof(DailyInterval))
            {
                return false;
            }
            return Equals((DailyInterval)obj);
        }

        public static bool operator ==(DailyInterval left, DailyInterval right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(DailyInterval left, DailyInterval right)
        {
            return !left.Equals(right);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // 397 mixes the minutes into the hash so that 1:02 and 2:01 are less likely to
                // collide.
                return (_minutes.GetHashCode() * 397) ^ _hours.GetHashCode();
            }
        }
    }

    /// <summary>
    /// ConnectionSettings for Tunnel and Cira
    /// </summary>
    public struct ConnectionSettings
    {
        /// <summary>
        /// Constructs a ConnectionSettings object.
        /// <param name="networkConnectionType">Network connection type</param>
        /// <param name="connectionStatus">Describes the connection statu</param>
        /// <param name="connectionTrigger">Describes the trigger that cuased the connection.</param>
        /// <param name="mpsHostName">Address of the host that the connection was made to</param>
        /// </summary>
        public ConnectionSettings(Heci.PTHICommand.NetworkConnectionType networkConnectionType, Heci.PTHICommand.ConnectionStatus connectionStatus, Heci.PTHICommand.ConnectionTrigger connectionTrigger, string mpsHostName) :
            this()
        {
            NetworkConnectionType = networkConnectionType;
            ConnectionStatus = connectionStatus;
            ConnectionTrigger = connectionTrigger;
            MPSHostName = mpsHostName;
        }

        /// <summary>
        /// Network connection type
        /// </summary>
        public Heci.PTHICommand.NetworkConnectionType NetworkConnectionType { get; internal set; }

        /// <summary>
        /// Describes the connection status.
        /// </summary>
        public Heci.PTHICommand.ConnectionStatus ConnectionStatus { get; internal set; }

        /// <summary>
        /// Describes the trigger that caused the connection.
        /// </summary>
        public Heci.PTHICommand.ConnectionTrigger ConnectionTrigger { get; internal set; }

        /// <summary>
        /// Address of the host that the connection was made to.
        /// </summary>
        public string MPSHostName { get; internal set; }

        public bool Equals(ConnectionSettings other)
        {
            // Every field must match, including the host name compared as a string.
            return Equals(other.NetworkConnectionType, NetworkConnectionType) && Equals(other.ConnectionStatus, ConnectionStatus) && Equals(other.ConnectionTrigger, ConnectionTrigger) && Equals(other.MPSHostName, MPSHostName);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj.GetType() != typeof(ConnectionSettings))
            {
                return false;
            }
            return Equals((ConnectionSettings)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var result = NetworkConnectionType.GetHashCode();
                result = (result * 397) ^ ConnectionStatus.GetHashCode();
                result = (result * 397) ^ ConnectionTrigger.GetHashCode();
                result = (result * 397) ^ (MPSHostName != null ? MPSHostName.GetHashCode() : 0);
                return result;
            }
        }

        public static bool operator ==(ConnectionSettings left, ConnectionSettings right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ConnectionSettings left, ConnectionSettings right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// A pair of MPSs. used to differentiate between primary MPS and secondary MPS.
    /// </summary>
    public class MPSPair
    {
        /// <summary>
        /// Primary MPS:
        /// MPS is a server that manages tunnel creation and keep-alive between a manageability controller client 
        /// and a management controller.
        /// </summary>
        public MPS PrimaryMps { get; internal set; }

        /// <summary>
        /// Secondary MPS:
        /// MPS is a server that manages tunnel creation and keep-alive between a manageability controller client 
        /// and a management controller.
        /// </summary>
        public MPS? SecondaryMps { get; internal set; }

        /// <summary>
        /// Construct MPSPair with only primary MPS.
        /// </summary>
        /// <param name="primaryMps"></param>
        public MPSPair(MPS primaryMps)
        {
            PrimaryMps = primaryMps;
            // A null SecondaryMps means only the primary server is set.
            SecondaryMps = null;
        }

        /// <summary>
        /// Construct MPSPair with primary and secondary MPS.
        /// </summary>
        /// <param name="primaryMps"></param>
        /// <param name="secondaryMps"></param>
        public MPSPair(MPS primaryMps, MPS secondaryMps)
        {
            PrimaryMps = primaryMps;
            SecondaryMps = secondaryMps;
        }
    }

    /// <summary>
    /// MPSList class is constructed using external MPS key-value pair for NetStackMPS and WirelessMPS
    /// and internal MPS key-value pair for InternalNetStackMPS and InternalWirelessMPS
    /// </summary>
    public class MPSList
    {
        private MPSPair _external;
        private MPSPair _internal;

        /// <summary>
        /// Manageability Presence External Server
        /// </summary>
        public MPSPair External
        {
            get
            {
                return _external;
            }
            internal set
            {
                // This check reads the other side, so a pair can be cleared only while the other
                // one is set.
                if (value == null && Internal == null)
                {
                    throw new ManageabilityIllegalInputException("Must provide external or internal MPSs");
                }
                _external = value;
            }
        }

        /// <summary>
        /// Manageability Presence Internal Server
        /// </summary>
        public MPSPair Internal
        {
            get
            {
                return _internal;
            }
            internal set
            {
                if (value == null && External == null)
                {
                    throw new ManageabilityIllegalInputException("Must provide external or internal MPSs");
                }
                _internal = value;
            }
        }

        /// <summary>
        /// Check if there is an external MPSList set.
        /// </summary>
        /// <returns></returns>
        public bool HasExternal
        {
            get
            {
                return External != null;
            }
        }

        /// <summary>
        /// Check if there is an internal MPSList set.
        /// </summary>
        /// <returns></returns>
        public bool HasInternal
        {
            get
            {
                return Internal != null;
            }
        }

        /// <summary>
        ///  Constructs a MPSList object, throw if default (i,e. External ==  null and Internal == null) object was passed.
        /// </summary>
        /// <param name="externalMpsPair">List of one or two external MPSs</param>
        /// <param name="internalMpsPair">List of one or two internal MPSs</param>
        public MPSList(MPSPair externalMpsPair, MPSPair internalMpsPair)
        {
            // At least one pair is required. After construction, the setters keep that rule.
            if (externalMpsPair == null && internalMpsPair == null)
            {
                throw new ManageabilityIllegalInputException("Must provide external or internal MPSs");
            }
            _external = externalMpsPair;
            _internal = internalMpsPair;
        }
    }

    public class Trigger
    {
        private uint _tunnelLifeTime;

        /// <summary>
        /// Tunnel lifetime - the lifetime of the network tcp connection in seconds
        /// </summary>
        public uint TunnelLifeTime
        {
            get
            {
                return _tunnelLifeTime;
            }
            internal set
            {
                // The upper limit is 0xffffffff / 60 = 71582788 seconds. Multiplying that by 60
                // still fits in a uint.
                if (value >= 0 && value <= (0xffffffff / 60))
                {
                    _tunnelLifeTime = value;
                }
                else
                    throw new ManageabilityIllegalInputException(
                        "Tunnel life time must be greater - equal to 0 and less than " + (0xffffffff / 60));
            }
        }
       
        /// <summary>
        /// Trigger type.
        /// </summary>
        public TriggerType TriggerType { get; internal set; }

        /// <summary>
        /// Server address that triggered the connection
        /// </summary>
        public List<string> MPServersAddress { get; internal set; }

        /// <summary>
        /// Server address that triggered the internal connection
        /// </summary>
        public List<string> InternalMPServersAddress { get; internal set; }

        internal Trigger(uint tunnelLifeTime, TriggerType triggerType)
        {
            TunnelLifeTime = tunnelLifeTime;
            TriggerType = triggerType;
            // The two null slots stand for the primary and secondary server addresses, so the
            // lists start with Count 2 and are not empty.
            MPServersAddress = new List<string> { null, null };
            InternalMPServersAddress = new List<string> { null, null };
        }
    }

    /// <summary>
    /// CIRA configurations Alert trigger type
    /// </summary>
    public class AlertTrigger : Trigger
    {
        public AlertTrigger(uint tunnelLifeTime)
            : base(tunnelLifeTime, TriggerType.Alert)
        {
        }
    }

    /// <summary>
    /// CIRA configurations Periodic trigger type.
    /// </summary>
    public class PeriodicTrigger : Trigger
    {
        /// <summary>
        /// DailyInterval specifies the time at which periodic connection will be open, the counter is resetted when the AMT reset so you must synchronize the daily interval.
        /// The time will be the AMT time computer name - 1/1/1970.
        /// </summary>
        public DailyInterval? DailyInterval { get; internal set; }

        /// <summary>
        /// Periodic tunnel interval must be between 60sec to 24 hours (86400sec).
        /// </summary>
        public TimeSpan? PeriodicInterval { get; internal set; }
        /// <summary>
        /// Creates a periodic trigger.
        /// </summary>
        /// <param name="tunnelLifeTime">The connection lifetime</param>
        /// <param name="dailyInterval">Daily interval</param>
        public PeriodicTrigger(uint tunnelLifeTime, DailyInterval dailyInterval)
            : base(tunnelLifeTime, TriggerType.Periodic)
        {
            // Exactly one of DailyInterval and PeriodicInterval is set. The other is null, which
            // tells the two kinds of periodic trigger apart.
            DailyInterval = dailyInterval;
            PeriodicInterval = null;
        }

        /// <summary>
        /// Creates a periodic trigger.
        /// </summary>
        /// <param name="tunnelLifeTime">The connection lifetime</param>
        /// <param name="timeSpan">A connection from the AMT every fixed period of time</param>
        public PeriodicTrigger(uint tunnelLifeTime, TimeSpan timeSpan)
            : base(tunnelLifeTime, TriggerType.Periodic)
        {
            // The TimeSpan is stored without a range check. The 60-second to 24-hour limit in the
            // property summary is not enforced here.
            PeriodicInterval = timeSpan;
            DailyInterval = null;
        }
    }
}
