using System;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace Intel.Manageability.AccessMonitor
{
    /// <summary>
    /// Structure that represents storage for auditlog
    /// </summary>
    public struct ExtendedData : IEquatable<ExtendedData>
    {
        /// <summary>
        /// Constructs <see cref="ExtendedData"/> structure with parameters, provided by user.
        /// </summary>
        /// <param name="valueBytes"></param>
        /// <param name="valueName"></param>
        public ExtendedData(byte[] valueBytes, String valueName)
            : this()
        {
            // The array is stored as passed, not copied, so later changes by the caller to its
            // contents show through this value.
            ValueBytes = valueBytes;
            ValueName = valueName;
        }

        /// <summary>
        /// Gets or sets ValueBytes member
        /// </summary>
        public byte[] ValueBytes { get; set; }
        /// <summary>
        /// Gets or sets Valuename member
        /// </summary>
        public String ValueName { get; set; }

        /// <summary>
        /// Compares <see cref="ExtendedData"/> objects for equality
        /// </summary>
        /// <param name="other"><see cref="ExtendedData"/> object that should be compared</param>
        /// <returns>True if all members are equal in both objects</returns>
        public bool Equals(ExtendedData other) 
        {
            // Object.Equals on the two arrays compares references, not contents: two instances
            // holding separate arrays with identical bytes compare unequal, while both arrays null
            // compare equal.
            return Equals(other.ValueBytes, ValueBytes) && Equals(other.ValueName, ValueName);
        }

        /// <summary>
        /// Compares <see cref="ExtendedData"/> object to other for equality
        /// </summary>
        /// <param name="obj">other ExtendedData object </param>
        /// <returns>True if all members are equal in both objects</returns>
        public override bool Equals(Object obj) 
        {
            // A null argument can never equal a struct value, so this returns false before the
            // type test would dereference it.
            if (ReferenceEquals(null, obj)) return false;
            // Requires the exact runtime type, so a boxed value of any other type is unequal even
            // if it has matching members.
            if (obj.GetType() != typeof (ExtendedData)) return false;
            // Unboxes and defers to the typed overload so both paths apply the same member
            // comparison.
            return Equals((ExtendedData) obj);
        }

        /// <summary>
        /// Calculates Hash code for <see cref="ExtendedData"/> object
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() 
        {            
            // Multiplying by 397 may overflow Int32; unchecked makes it wrap instead of throwing
            // if the assembly is built with overflow checking on.
            unchecked 
            {
                // Mixes the array's reference hash with the name's hash, matching the reference
                // comparison of the array in Equals; a null member counts as 0.
                return ((ValueBytes != null ? ValueBytes.GetHashCode() : 0) 
                        * 397) 
                        ^ (ValueName != null ? ValueName.GetHashCode() : 0);
            }
        }

        /// <summary>
        /// Compares two <see cref="ExtendedData"/> objects.
        /// </summary>
        /// <param name="left"><see cref="ExtendedData"/> object </param>
        /// <param name="right"><see cref="ExtendedData"/> object </param>
        /// <returns>True if all members are equal in both objects</returns>
        public static bool operator ==(ExtendedData left, ExtendedData right) 
        {
            // Structs cannot be null, so calling Equals on the left operand is always valid here.
            return left.Equals(right);
        }
        /// <summary>
        /// Compares two <see cref="ExtendedData"/> objects.
        /// </summary>
        /// <param name="left"><see cref="ExtendedData"/> object </param>
        /// <param name="right"><see cref="ExtendedData"/> object </param>
        /// <returns>True if any (at least one) member is not equal in both objects</returns>
        public static bool operator !=(ExtendedData left, ExtendedData right) 
        {
            // Defined as the exact negation of Equals so the two operators can never both be true.
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// Structure that represents Event and EventPolicy
    /// </summary>
    public struct EventDetails : IEquatable<EventDetails>
    {
        /// <summary>
        /// Constructs <see cref="EventDetails"/> structure with parameters, provided by user
        /// </summary>
        /// <param name="eventName"> Name of the event </param>
        /// <param name="eventPolicy"><see cref="EventPolicy"/> that is currently assigned to the event</param>
        public EventDetails(String eventName, EventPolicy eventPolicy)
            : this()
        {
            // A default-constructed instance leaves EventName null and EventPolicy at its default
            // value.
            EventName = eventName;
            EventPolicy = eventPolicy;
        }

        /// <summary>
        /// Gets or sets the Event name property.
        /// </summary>
        public String EventName { get; set; }
        /// <summary>
        /// Gets or sets <see cref="EventPolicy"/> that is currently assigned to the event
        /// </summary>
        public EventPolicy EventPolicy { get; set; }

        /// <summary>
        /// Compares <see cref="EventDetails"/> objects for equality
        /// </summary>
        /// <param name="other"><see cref="EventDetails"/> object that should be compared</param>
        /// <returns>True if all members are equal in both objects</returns>
        public bool Equals(EventDetails other) 
        {
            // The name is compared by string value through Object.Equals, which also treats two
            // null names as equal; the policy goes through its own Equals.
            return Equals(other.EventName, EventName) && Equals(other.EventPolicy,EventPolicy);
        }

        /// <summary>
        /// Compares <see cref="EventDetails"/> object to other for equality
        /// </summary>
        /// <param name="obj">other <see cref="EventDetails"/> object </param>
        /// <returns>True if all members are equal in both objects</returns>
        public override bool Equals(Object obj) 
        {
            // A null argument can never equal a struct value.
            if (ReferenceEquals(null, obj)) return false;
            // Exact type match is required; a boxed value of any other type compares unequal.
            if (obj.GetType() != typeof (EventDetails)) return false;
            // Unboxes and reuses the typed comparison so both overloads agree.
            return Equals((EventDetails) obj);
        }

        /// <summary>
        /// Calculates Hash code for <see cref="EventDetails"/> object
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() 
        {
            // unchecked lets the multiply-and-xor wrap on overflow rather than throw under checked
            // builds.
            unchecked 
            {
                // The name's hash is shifted by multiplying by 397 before xoring in the policy's
                // hash, so swapping hashes between the two fields gives a different result; a null
                // name contributes 0.
                return ((EventName != null ? EventName.GetHashCode() : 0) 
                        * 397) 
                        ^ (EventPolicy.GetHashCode());
            }
        }

        /// <summary>
        /// Compares two <see cref="EventDetails"/> objects.
        /// </summary>
        /// <param name="left"><see cref="EventDetails"/> object </param>
        /// <param name="right"><see cref="EventDetails"/> object </param>
        /// <returns>True if all members are equal in both objects</returns>
        public static bool operator ==(EventDetails left, EventDetails right) 
        {
            // Structs cannot be null, so the left operand can be used directly.
            return left.Equals(right);
        }
        /// <summary>
        /// Compares two <see cref="EventDetails"/> objects.
        /// </summary>
        /// <param name="left"><see cref="EventDetails"/> object </param>
        /// <param name="right"><see cref="EventDetails"/> object </param>
        /// <returns>True if any (at least one) member is not equal in both objects</returns>
        public static bool operator !=(EventDetails left, EventDetails right) 
        {
            // Kept as the exact negation of Equals.
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// Structure that represents current Access Monitor state
    /// </summary>
    public struct AccessMonitorSettings : IEquatable<AccessMonitorSettings>
    {
        /// <summary>
        /// Constructs <see cref="AccessMonitorSettings"/> structure with parameters, provided by user
        /// </summary>
        /// <param name="logState">Describes the version of the auditlog</param>
        /// <param name="enabledState">Describes if Access Monitor is enabled or disabled</param>
        /// <param name="timeOfLastRecord">Time of Last record added to auditlog</param>
        /// <param name="percentageFree">Percentage of free space in the auditlog</param>
        /// <param name="currentRecordsNumber">Number of records that are stored in the auditlog</param>
        /// <param name="maxAllowedAuditors"> Maximal number of simultaneous connections to the Access Monitor</param>
        /// <param name="eventsStoragePolicy">Storage policy that represents who has access to the Access Monitor auditlog</param>
        /// <param name="minDaysToKeep">Minimal amount of days that should pass before oldest record in the log can be overwritten</param>
        public AccessMonitorSettings(LogState logState,
                                     bool enabledState,
                                     DateTime timeOfLastRecord,
                                     uint percentageFree,
                                     int currentRecordsNumber,
                                     int maxAllowedAuditors,
                                     EventsStoragePolicy eventsStoragePolicy, 
                                     int minDaysToKeep)
            : this()
        {
            // All setters are internal, so outside the library this constructor is the only way to
            // fill these values.
            LogState = logState;
            EnabledState = enabledState;
            TimeOfLastRecord = timeOfLastRecord;
            // Unsigned, so a negative percentage cannot be stored; the upper bound is not checked
            // here.
            PercentageFree = percentageFree;
            // The int argument widens to the Int64 property, so any int value fits without loss.
            CurrentRecordsNumber = currentRecordsNumber;
            MaxAllowedAuditors = maxAllowedAuditors;
            EventsStoragePolicy = eventsStoragePolicy;
            // The int argument always produces a non-null value; MinDaysToKeep is null only on a
            // default-constructed instance or after an internal setter clears it.
            MinDaysToKeep=minDaysToKeep;
        }

        /// <summary>
        /// Gets or sets value describes the version of the auditlog
        /// </summary>
        public LogState LogState { get; internal set; }
        /// <summary>
        /// Gets or sets value describes if Access Monitor is enabled or disabled
        /// </summary>
        public Boolean EnabledState { get; internal set; }
        /// <summary>
        /// Gets or sets Time of Last record in auditlog
        /// </summary>
        public DateTime TimeOfLastRecord { get; internal set; }
        /// <summary>
        /// Gets or sets percentage of free space in the auditlog
        /// </summary>
        public UInt32 PercentageFree { get; internal set; }
        /// <summary>
        /// Gets or sets number of records that are stored in the auditlog
        /// </summary>
        public Int64 CurrentRecordsNumber { get; internal set; }
        /// <summary>
        /// Gets or sets maximal number of simultaneous connections to the Access Monitor
        /// </summary>
        public Int32 MaxAllowedAuditors { get; internal set; }
        /// <summary>
        /// Gets Events Storage policy property.
        /// </summary>
        public EventsStoragePolicy EventsStoragePolicy { get; internal set; }
        /// <summary>
        /// Gets or sets Minimal amount of days that should pass before oldest record in the log can be overwritten
        /// </summary>
        public int? MinDaysToKeep { get; internal set; }

        /// <summary>
        /// Compares <see cref="AccessMonitorSettings"/> objects for equality
        /// </summary>
        /// <param name="other"><see cref="AccessMonitorSettings"/> object that should be compared</param>
        /// <returns>True if all members are equal in both objects</returns>
        public Boolean Equals(AccessMonitorSettings other)
        {
            // Every member takes part, including TimeOfLastRecord, so two snapshots of the same
            // log taken at different times compare unequal once a record is added.
            return Equals(other.LogState, LogState) 
                && other.EnabledState.Equals(EnabledState) 
                && other.TimeOfLastRecord.Equals(TimeOfLastRecord) 
                && other.PercentageFree == PercentageFree 
                && other.CurrentRecordsNumber == CurrentRecordsNumber 
                && other.MaxAllowedAuditors == MaxAllowedAuditors 
                && Equals(other.EventsStoragePolicy, EventsStoragePolicy)
                && other.MinDaysToKeep.Equals(MinDaysToKeep);
        }
        
        /// <summary>
        /// Compares <see cref="AccessMonitorSettings"/> object to other for equality
        /// </summary>
        /// <param name="obj">other <see cref="AccessMonitorSettings"/> object </param>
        /// <returns>True if all members are equal in both objects</returns>
        public override Boolean Equals(Object obj) 
        {
            // A null argument can never equal a struct value.
            if (ReferenceEquals(null, obj)) return false;
            // Exact type match is required; a boxed value of any other type compares unequal.
            if (obj.GetType() != typeof (AccessMonitorSettings)) return false;
            // Unboxes and reuses the typed comparison so both overloads agree.
            return Equals((AccessMonitorSettings) obj);
        }
        
        /// <summary>
        /// Calculates Hash code for <see cref="AccessMonitorSettings"/> object
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() 
        {            
            // Eight rounds of multiplying by 397 overflow for almost any input; unchecked keeps
            // them wrapping instead of throwing.
            unchecked 
            {
                // Each field folds in as hash = (hash * 397) ^ field, so the order of fields
                // changes the result. MaxAllowedAuditors and MinDaysToKeep go in as their raw int
                // values, and a null MinDaysToKeep counts as 0, so null and 0 hash alike even
                // though Equals separates them.
                return (((((((((((((LogState.GetHashCode() 
                        * 397) 
                        ^ EnabledState.GetHashCode()) 
                        * 397) 
                        ^ TimeOfLastRecord.GetHashCode()) 
                        * 397) 
                        ^ PercentageFree.GetHashCode()) 
                        * 397) 
                        ^ CurrentRecordsNumber.GetHashCode()) 
                        * 397) 
                        ^ MaxAllowedAuditors) 
                        * 397) 
                        ^ EventsStoragePolicy.GetHashCode()) 
                        * 397) 
                        ^ (MinDaysToKeep != null ? MinDaysToKeep.Value : 0);
            }
        }

        /// <summary>
        /// Compares two <see cref="AccessMonitorSettings"/> objects.
        /// </summary>
        /// <param name="left"><see cref="AccessMonitorSettings"/> object </param>
        /// <param name="right"><see cref="AccessMonitorSettings"/> object </param>
        /// <returns>True if all members are equal in both objects</returns>
        public static bool operator ==(AccessMonitorSettings left, AccessMonitorSettings right) 
        {
            // Structs cannot be null, so the left operand can be used directly.
            return left.Equals(right);
        }
        
        /// <summary>
        /// Compares two <see cref="AccessMonitorSettings"/> objects.
        /// </summary>
        /// <param name="left"><see cref="AccessMonitorSettings"/> object </param>
        /// <param name="right"><see cref="AccessMonitorSettings"/> object </param>
        /// <returns>True if any (at least one) member is not equal in both objects</returns>
        public static bool operator !=(AccessMonitorSettings left, AccessMonitorSettings right) 
        {
            // Kept as the exact negation of Equals.
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// A structure that represents a record in auditlog
    /// </summary>
    public struct AuditRecord : IEquatable<AuditRecord>
    {
        /// <summary>
        /// Gets EventName member.
        /// </summary>
        public String EventName { get; internal set; }
        /// <summary>
        /// Gets EventTrigger member.
        /// </summary>
        public EventTrigger EventTrigger { get; internal set; }
        /// <summary>
        /// Gets user name or SID
        /// </summary>
        public String UserNameOrSID { get; internal set; }
        /// <summary>
        /// Gets Domain of the user
        /// </summary>
        public String Domain { get; internal set; }
        /// <summary>
        /// Gets Time stamp of the event
        /// </summary>
        public DateTime TimeStamp { get; internal set; }
        /// <summary>
        /// Gets Hostname/IP address of the message origin
        /// </summary>
        public IPAddress HostName { get; internal set; }
        /// <summary>
        /// Gets a dictioinary of <see cref="ExtendedData"/> if exists
        /// </summary>
        public Dictionary<String, ExtendedData> ExtendedData { get; internal set; }


        /// <summary>
        /// Compares <see cref="AuditRecord"/> objects for equality
        /// </summary>
        /// <param name="other"><see cref="AuditRecord"/> object that should be compared</param>
        /// <returns>True if all members are equal in both objects</returns>
        public Boolean Equals(AuditRecord other) 
        {
            // Strings compare by value, HostName by IPAddress equality, and ExtendedData by key
            // and entry through EqualsDictionaries rather than by reference.
            return Equals(other.EventName, EventName) 
                && Equals(other.EventTrigger, EventTrigger) 
                && Equals(other.UserNameOrSID, UserNameOrSID) 
                && Equals(other.Domain, Domain) 
                && other.TimeStamp.Equals(TimeStamp) 
                && Equals(other.HostName, HostName)
                && EqualsDictionaries(other.ExtendedData, ExtendedData);
        }

        /// <summary>
        /// Compares <see cref="AuditRecord"/> object to other for equality
        /// </summary>
        /// <param name="obj">other <see cref="AuditRecord"/> object </param>
        /// <returns>True if all members are equal in both objects</returns>
        public override Boolean Equals(Object obj) 
        {
            // A null argument can never equal a struct value.
            if (ReferenceEquals(null, obj)) return false;
            // Exact type match is required; a boxed value of any other type compares unequal.
            if (obj.GetType() != typeof (AuditRecord)) return false;
            // Unboxes and reuses the typed comparison so both overloads agree.
            return Equals((AuditRecord) obj);
        }
        
        /// <summary>
        /// Calculates Hash code for <see cref="AuditRecord"/> object
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() 
        {            
            // Seven rounds of multiplying by 397 overflow; unchecked keeps them wrapping instead
            // of throwing.
            unchecked 
            {
                // Each field folds in as hash = (hash * 397) ^ field, with a null reference field
                // counting as 0. The dictionary goes in through its own GetHashCode.
                return ((((((((((((EventName != null ? EventName.GetHashCode() : 0) 
                        * 397) 
                        ^ EventTrigger.GetHashCode()) 
                        * 397) 
                        ^ (UserNameOrSID != null ? UserNameOrSID.GetHashCode() : 0)) 
                        * 397) 
                        ^ (Domain != null ? Domain.GetHashCode() : 0)) 
                        * 397) 
                        ^ TimeStamp.GetHashCode()) 
                        * 397) 
                        ^ (HostName != null ? HostName.GetHashCode() : 0)) 
                        * 397)
                        ^ (ExtendedData != null ? ExtendedData.GetHashCode() : 0);
            }
        }
        /// <summary>
        /// Compares two <see cref="AuditRecord"/> objects.
        /// </summary>
        /// <param name="left"><see cref="AuditRecord"/> object </param>
        /// <param name="right"><see cref="AuditRecord"/> object </param>
        /// <returns>True if all members are equal in both objects</returns>
        public static bool operator ==(AuditRecord left, AuditRecord right) 
        {
            // Structs cannot be null, so the left operand can be used directly.
            return left.Equals(right);
        }
        /// <summary>
        /// Compares two <see cref="AuditRecord"/> objects.
        /// </summary>
        /// <param name="left"><see cref="AuditRecord"/> object </param>
        /// <param name="right"><see cref="AuditRecord"/> object </param>
        /// <returns>True if any (at least one) member is not equal in both objects</returns>
        public static bool operator !=(AuditRecord left, AuditRecord right) 
        {
            // Kept as the exact negation of Equals.
            return !left.Equals(right);
        }

        /// <summary>
        /// Compares two generic dictionaries
        /// </summary>
        /// <param name="d1">first dictionary</param>
        /// <param name="d2">second dictionary</param>
        /// <returns>True if all members are equal in both objects</returns>
        public static Boolean EqualsDictionaries(Dictionary<String, ExtendedData> d1, Dictionary<String, ExtendedData> d2)
        {
            // Two missing dictionaries count as equal, so records without extended data still
            // compare equal.
            if (d1 == null && d2 == null)
                return true;
           
            // Exactly one being null means unequal; an empty dictionary is not treated like null.
            if (d1 == null || d2 == null)
                return false;

            // With equal counts, finding every key of d1 in d2 is enough to show both hold the
            // same key set, so d2 need not be walked as well.
            if (d1.Count != d2.Count)
                return false;

            // Lookups in d2 use d2's own key comparer, so the result can depend on that comparer
            // if the two dictionaries were built with different ones.
            foreach (KeyValuePair<String, ExtendedData> pair in d1)
            {
                // Checked first so the indexer below cannot throw KeyNotFoundException.
                if (!d2.ContainsKey(pair.Key))
                    return false;
                
                // Entries compare through ExtendedData.Equals, so byte arrays must be the same
                // instances for entries to match.
                if (!d2[pair.Key].Equals(pair.Value))
                    return false;
            }

            // Reached only when the counts match and every entry of d1 has an equal entry under
            // the same key in d2.
            return true;
        }
    }

    /// <summary>
    /// A struct that holds Auditlog signature
    /// </summary>
    internal struct AuditLogSignature
    {
        /// <summary>
        /// Holds the signature bytes as set, together with the algorithm code and certificates that
        /// go with them.
        /// </summary>
        public Byte[] Signature { get; set; }
        public UInt32 HashAlgorithm { get; set; }
        public X509Certificate2Collection X509Certificate2Collection { get; set; }
    }

    /// <summary>
    /// Represents an event details
    /// </summary>
    internal struct WsmanEventDetails
    {
        /// <summary>
        /// ApplicationEventID is not set here and stays 0 unless assigned afterwards.
        /// </summary>
        internal WsmanEventDetails(Int32 appId, Int32 eventId, Int32 policyType, String enable)
        : this()
        {
            AppId = appId;
            EventId = eventId;
            PolicyType = policyType;
            // Enable is kept as a string rather than a bool, passed through as given.
            Enable = enable;
        }

        public Int32 ApplicationEventID { get; set; }
        public Int32 AppId { get; set; }
        public Int32 EventId { get; set; }
        public Int32 PolicyType { get; set; }
        public String Enable { get; set; }
    }

    /// <summary>
    /// Represents a Certificate as it should passed to server over HttpPost.
    /// </summary>
    internal struct WsmanCertificate
    {
        /// <summary>
        /// The private key is held as a SecureString rather than a plain string.
        /// </summary>
        public SecureString PrivateKey { get; set; }
        public String Certificate { get; set; }
        /// <summary>
        /// The length is stored apart from Certificate and is not derived from it here, so whoever
        /// fills this struct has to keep the two consistent.
        /// </summary>
        public Int32 LengthOfCertificate { get; set; }
    }
}
