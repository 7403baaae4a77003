/*
 * Defines the library's exception types for manageability failures. A non-generic
 * ManageabilityException sits on top of Exception and stores the message, an optional inner
 * exception and an optional Source. The abstract ManageabilityException<T> adds MachineOrigin, a
 * typed Failure, an optional PT_STATUS and a Tip. Each feature exception only fixes T and forwards
 * its arguments down the chain: feature constructor, then generic constructor, then non-generic
 * constructor, then Exception. Overloads differ only in whether a status code and an inner
 * exception are supplied, and a missing one stays null. IMRException and two input or feature
 * exceptions derive from the non-generic base directly and build their message text themselves.
 */
using System;
using System.Collections.Generic;
using Intel.Manageability.Redirection;

namespace Intel.Manageability.Exceptions
{
    /// <summary>
    /// Represents Access Monitor exception
    /// </summary>
    public class AccessMonitorManageabilityException : ManageabilityException<AccessMonitorFailure>
    {
        /// <summary>
        /// The full overload forwards every argument to the generic base. There ptStatus is stored
        /// in PT_STATUS, and inner travels on to Exception so InnerException is set.
        /// </summary>
        internal AccessMonitorManageabilityException(String s, String source, String machineOrigin, AccessMonitorFailure failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {

        }
        /// <summary>
        /// Without an inner exception, InnerException stays null, while PT_STATUS keeps whatever
        /// was passed, null included.
        /// </summary>
        internal AccessMonitorManageabilityException(String s, String source, String machineOrigin, AccessMonitorFailure failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// Neither status nor inner exception: the base overload this reaches never assigns
        /// PT_STATUS, so it keeps its default of null.
        /// </summary>
        internal AccessMonitorManageabilityException(String s, String source, String machineOrigin, AccessMonitorFailure failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }

        /// <summary>
        /// Wraps an inner exception without a status code; PT_STATUS stays null while
        /// InnerException holds inner.
        /// </summary>
        internal AccessMonitorManageabilityException(String s, String source, String machineOrigin, AccessMonitorFailure failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {

        }
    }

    /// <summary>
    /// Represents an Access Control List exception
    /// </summary>
    public class ACLManageabilityException : ManageabilityException<ACLFailures>
    {
        /// <summary>
        /// The counsel argument lands in the inherited Tip property, because the generic base only
        /// knows it as tip. Status and inner exception are stored as given.
        /// </summary>
        internal ACLManageabilityException(String s, String source, String machineOrigin, ACLFailures failure, String counsel, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, counsel, ptStatus, inner)
        {
        }

        /// <summary>
        /// No inner exception is chained here; counsel still becomes Tip and ptStatus becomes
        /// PT_STATUS.
        /// </summary>
        internal ACLManageabilityException(String s, String source, String machineOrigin, ACLFailures failure, String counsel, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, counsel, ptStatus)
        {
        }

        /// <summary>
        /// PT_STATUS stays null because the target base overload does not set it; counsel is still
        /// kept as Tip.
        /// </summary>
        internal ACLManageabilityException(String s, String source, String machineOrigin, ACLFailures failure, String counsel)
            : base(s, source, machineOrigin, failure, counsel)
        {
        }

        /// <summary>
        /// Chains inner into InnerException through the non-generic base, which also sets Source;
        /// PT_STATUS is left null.
        /// </summary>
        internal ACLManageabilityException(String s, String source, String machineOrigin, ACLFailures failure, String counsel, Exception inner)
            : base(s, source, machineOrigin, failure, counsel, inner)
        {
        }
    }
    /// <summary>
    /// Represent an Agents Presence exception
    /// </summary>
    public class AgentPresenceManageabilityException : ManageabilityException<AgentPresenceFailure>
    {
        /// <summary>
        /// The complete overload: Failure, MachineOrigin, Tip, PT_STATUS, Source and InnerException
        /// are all filled from the arguments.
        /// </summary>
        internal AgentPresenceManageabilityException(String s, String source, String machineOrigin, AgentPresenceFailure failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }
        /// <summary>
        /// Same as the complete overload but with InnerException left null.
        /// </summary>
        internal AgentPresenceManageabilityException(String s, String source, String machineOrigin, AgentPresenceFailure failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// Only message, source, origin, failure and tip are recorded; PT_STATUS reads as null
        /// afterwards.
        /// </summary>
        internal AgentPresenceManageabilityException(String s, String source, String machineOrigin, AgentPresenceFailure failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }
        /// <summary>
        /// Keeps the causing exception but has no status code, so PT_STATUS is null.
        /// </summary>
        internal AgentPresenceManageabilityException(String s, String source, String machineOrigin, AgentPresenceFailure failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represents an AlarmClock exception
    /// </summary>
    public class AlarmClockManageabilityException : ManageabilityException<AlarmClockFailure>
    {
        /// <summary>
        /// Forwards unchanged to ManageabilityException&lt;AlarmClockFailure&gt;, which records
        /// every field including a possibly null ptStatus.
        /// </summary>
        internal AlarmClockManageabilityException(String s, String source, String machineOrigin, AlarmClockFailure failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }
        /// <summary>
        /// InnerException is null for exceptions built here; the status code is kept.
        /// </summary>
        internal AlarmClockManageabilityException(String s, String source, String machineOrigin, AlarmClockFailure failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// A caller that has a tip but no status code uses this; PT_STATUS stays null.
        /// </summary>
        internal AlarmClockManageabilityException(String s, String source, String machineOrigin, AlarmClockFailure failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }

        /// <summary>
        /// Without a tip; PT_STATUS is left null.
        /// </summary>
        internal AlarmClockManageabilityException(String s, String source, String machineOrigin, AlarmClockFailure failure)
            : base(s, source, machineOrigin, failure, String.Empty)
        {
        }
        /// <summary>
        /// Carries the inner exception down to Exception while PT_STATUS stays unset.
        /// </summary>
        internal AlarmClockManageabilityException(String s, String source, String machineOrigin, AlarmClockFailure failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represents a Certificate Management exception
    /// </summary>
    public class CertificateManagementManageabilityException : ManageabilityException<CertificateManagementFailures>
    {
        /// <summary>
        /// All seven arguments reach the generic base unchanged, so the certificate failure value
        /// becomes Failure.
        /// </summary>
        internal CertificateManagementManageabilityException(String s, String source, String machineOrigin, CertificateManagementFailures failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// Identical storage to the full form except InnerException, which remains null.
        /// </summary>
        internal CertificateManagementManageabilityException(String s, String source, String machineOrigin, CertificateManagementFailures failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// PT_STATUS is not assigned anywhere along this chain, so it reads as null.
        /// </summary>
        internal CertificateManagementManageabilityException(String s, String source, String machineOrigin, CertificateManagementFailures failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }

        /// <summary>
        /// Preserves the causing exception; no status code is recorded.
        /// </summary>
        internal CertificateManagementManageabilityException(String s, String source, String machineOrigin, CertificateManagementFailures failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represents a Host Based Setup exception
    /// </summary>
    public class ManageabilityHostBasedSetupException : ManageabilityException<HBPFailures>
    {
        /// <summary>
        /// Host-based setup failures use the same four-overload pattern; this one fills every
        /// inherited property.
        /// </summary>
        internal ManageabilityHostBasedSetupException(String s, String source, String machineOrigin, HBPFailures failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// Without an inner exception; the supplied status code, possibly null, becomes PT_STATUS.
        /// </summary>
        internal ManageabilityHostBasedSetupException(String s, String source, String machineOrigin, HBPFailures failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// The shortest overload here: PT_STATUS and InnerException both end up null.
        /// </summary>
        internal ManageabilityHostBasedSetupException(String s, String source, String machineOrigin, HBPFailures failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }
        /// <summary>
        /// InnerException is set from inner, and Source is set too because the base passes it on;
        /// PT_STATUS remains null.
        /// </summary>
        internal ManageabilityHostBasedSetupException(String s, String source, String machineOrigin, HBPFailures failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represents an Event Log exception
    /// </summary>
    public class EventLogManageabilityException : ManageabilityException<EventLogFailures>
    {
        /// <summary>
        /// counsel becomes Tip; otherwise every argument is stored as in the other feature
        /// exceptions.
        /// </summary>
        internal EventLogManageabilityException(String s, String source, String machineOrigin, EventLogFailures failure, String counsel, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, counsel, ptStatus, inner)
        {
        }

        /// <summary>
        /// Status code kept, no inner exception chained.
        /// </summary>
        internal EventLogManageabilityException(String s, String source, String machineOrigin, EventLogFailures failure, String counsel, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, counsel, ptStatus)
        {
        }

        /// <summary>
        /// Neither ptStatus nor inner is available, so both properties read as null.
        /// </summary>
        internal EventLogManageabilityException(String s, String source, String machineOrigin, EventLogFailures failure, String counsel)
            : base(s, source, machineOrigin, failure, counsel)
        {
        }

        /// <summary>
        /// Keeps the inner exception and counsel; PT_STATUS stays null.
        /// </summary>
        internal EventLogManageabilityException(String s, String source, String machineOrigin, EventLogFailures failure, String counsel, Exception inner)
            : base(s, source, machineOrigin, failure, counsel, inner)
        {
        }
    }
    /// <summary>
    /// Represent an Events exception
    /// </summary>
    public class EventsManageabilityException : ManageabilityException<EventsFailures>
    {
        /// <summary>
        /// Forwards to ManageabilityException&lt;EventsFailures&gt;; all inherited properties come
        /// from these arguments.
        /// </summary>
        internal EventsManageabilityException(String s, String source, String machineOrigin, EventsFailures failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }
        /// <summary>
        /// Stores ptStatus but chains no inner exception.
        /// </summary>
        internal EventsManageabilityException(String s, String source, String machineOrigin, EventsFailures failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// The body is empty because all the storage happens in the base; PT_STATUS ends up null.
        /// </summary>
        internal EventsManageabilityException(String s, String source, String machineOrigin, EventsFailures failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {}
        /// <summary>
        /// Records the cause in InnerException without a status code.
        /// </summary>
        internal EventsManageabilityException(String s, String source, String machineOrigin, EventsFailures failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represent a PET Events exception
    /// </summary>
    public class PETEventsManageabilityException : ManageabilityException<PETEventsFailures>
    {
        /// <summary>
        /// Chains every argument into the generic base with PETEventsFailures as the failure type.
        /// </summary>
        internal PETEventsManageabilityException(String s, String source, String machineOrigin, PETEventsFailures failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }
        /// <summary>
        /// InnerException left null; PT_STATUS set as given.
        /// </summary>
        internal PETEventsManageabilityException(String s, String source, String machineOrigin, PETEventsFailures failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        { 
        }
        
        /// <summary>
        /// Like the Events exception's short form: nothing beyond the base assignments, and
        /// PT_STATUS is null.
        /// </summary>
        internal PETEventsManageabilityException(String s, String source, String machineOrigin, PETEventsFailures failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {}
        /// <summary>
        /// Inner exception kept, status code absent.
        /// </summary>
        internal PETEventsManageabilityException(String s, String source, String machineOrigin, PETEventsFailures failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represent a WSEvents exception
    /// </summary>
    public class WSEventsManageabilityException : ManageabilityException<WSEventsFailures>
    {
        /// <summary>
        /// counsel is the text later exposed as Tip; status and inner exception are kept as passed.
        /// </summary>
        internal WSEventsManageabilityException(String s, String source, String machineOrigin, WSEventsFailures failure, String counsel, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, counsel, ptStatus, inner)
        {
        }

        /// <summary>
        /// Without an inner exception; the status code, which may be null, is stored.
        /// </summary>
        internal WSEventsManageabilityException(String s, String source, String machineOrigin, WSEventsFailures failure, String counsel, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, counsel, ptStatus)
        {
        }

        /// <summary>
        /// PT_STATUS null, InnerException null; only the message fields, origin, failure and
        /// counsel are recorded.
        /// </summary>
        internal WSEventsManageabilityException(String s, String source, String machineOrigin, WSEventsFailures failure, String counsel)
            : base(s, source, machineOrigin, failure, counsel)
        {
        }

        /// <summary>
        /// Keeps the cause; PT_STATUS is not assigned on this path.
        /// </summary>
        internal WSEventsManageabilityException(String s, String source, String machineOrigin, WSEventsFailures failure, String counsel, Exception inner)
            : base(s, source, machineOrigin, failure, counsel, inner)
        {
        }
    }
    /// <summary>
    /// Represents an General Information exception
    /// </summary>
    public class GeneralInfoException : ManageabilityException<GeneralInfoFailure>
    {
        /// <summary>
        /// counsel maps to Tip here as well; Failure holds the GeneralInfoFailure value.
        /// </summary>
        internal GeneralInfoException(String s, String source, String machineOrigin, GeneralInfoFailure failure, String counsel, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, counsel, ptStatus, inner)
        {
        }

        /// <summary>
        /// InnerException remains null in this overload.
        /// </summary>
        internal GeneralInfoException(String s, String source, String machineOrigin, GeneralInfoFailure failure, String counsel, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, counsel, ptStatus)
        {
        }

        /// <summary>
        /// The base overload reached here skips PT_STATUS, leaving it null.
        /// </summary>
        internal GeneralInfoException(String s, String source, String machineOrigin, GeneralInfoFailure failure, String counsel)
            : base(s, source, machineOrigin, failure, counsel)
        {
        }

        /// <summary>
        /// Chains inner so the original exception stays reachable through InnerException.
        /// </summary>
        internal GeneralInfoException(String s, String source, String machineOrigin, GeneralInfoFailure failure, String counsel,Exception inner)
            : base(s, source, machineOrigin, failure, counsel, inner)
        {
        }
    }
    /// <summary>
    /// Represents an exception that may occur for any reason while using this redirection library.
    /// </summary>
    [Serializable]
    public class ManageabilityException : Exception
    {
        #region Constructors
        /// <summary>
        /// Only the message is set; Source keeps Exception's default and InnerException is null.
        /// </summary>
        internal ManageabilityException(String s) : base(s)
        {
        }

        /// <summary>
        /// Message plus cause; Source is left at Exception's default.
        /// </summary>
        internal ManageabilityException(String s, Exception inner) : base(s, inner)
        {
        }

        /// <summary>
        /// Exception has no constructor taking a source, so Source is assigned after the base call.
        /// </summary>
        internal ManageabilityException(String s, String source) : base(s)
        {
            // Assigning Source replaces the value Exception would otherwise report, such as the
            // default it computes from where the exception was thrown.
            Source = source;
        }

        /// <summary>
        /// The argument order is (message, inner, source), unlike the (message, source) overload;
        /// the generic base relies on this order when it forwards.
        /// </summary>
        internal ManageabilityException(String s, Exception inner, String source)
            : base(s, inner)
        {
            // Set after base(s, inner) for the same reason as in the message-and-source overload.
            Source = source;
        }
        #endregion Constructors
    }
    /// <summary>
    /// Represents common manageability exception
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class ManageabilityException<T> : ManageabilityException
    {
        #region Constructors
        /// <summary>
        /// Reaches Exception through the (message, inner, source) overload, so both InnerException
        /// and Source are populated before the typed fields are assigned.
        /// </summary>
        internal ManageabilityException(String s, String source, String machineOrigin, T failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, inner, source)
        {
            // These assignments only fill private-set auto-properties and do not depend on each
            // other, so their order is free.
            MachineOrigin = machineOrigin;
            Failure = failure;
            // Stored exactly as passed; a null here means no status code was available, and
            // callers must check HasValue before reading Value.
            PT_STATUS = ptStatus;
            // Tip is not defaulted: a null argument gives a null Tip, while the tipless overloads
            // in subclasses pass String.Empty.
            Tip = tip;
        }
        /// <summary>
        /// Reaches the (message, source) base overload, so InnerException stays null while Source
        /// is still assigned.
        /// </summary>
        internal ManageabilityException(String s, String source, String machineOrigin, T failure, String tip, UInt32? ptStatus)
            : base(s, source)
        {
            // Same field assignments as the full overload; only the chained base differs.
            MachineOrigin = machineOrigin;
            Failure = failure;
            PT_STATUS = ptStatus;
            Tip = tip;
        }
        /// <summary>
        /// The only difference from the status-carrying overload is that PT_STATUS is never
        /// written, so the nullable keeps its default of null.
        /// </summary>
        internal ManageabilityException(String s, String source, String machineOrigin, T failure, String tip)
            : base(s, source)
        {
            // MachineOrigin, Failure and Tip are the only fields recorded on this path.
            MachineOrigin = machineOrigin;
            Failure = failure;
            Tip = tip;
        }
        /// <summary>
        /// Like the tip-only overload, but InnerException is populated by chaining through
        /// (message, inner, source).
        /// </summary>
        internal ManageabilityException(String s, String source, String machineOrigin, T failure, String tip,Exception inner)
            : base(s,inner, source)
        {
            // PT_STATUS is deliberately absent from this list, which is why every subclass
            // overload that takes inner but not ptStatus reports a null status.
            MachineOrigin = machineOrigin;
            Failure = failure;
            Tip = tip;
        } 
        #endregion

        #region Properties
        /// <summary>
        /// Gets the machine IP address from where the exception was thrown.
        /// </summary>
        public String MachineOrigin { get; private set; }

        /// <summary>
        /// Gets the failure of the exception
        /// </summary>
        public T Failure { get; private set; }

        /// <summary>
        /// Gets the error code of execution if service or feature
        /// </summary>        
        public UInt32? PT_STATUS { get; private set; }

        /// <summary>
        /// Gets the Exception tip.
        /// </summary>
        public String Tip { get; private set; }
        #endregion Properties
    }

    /// <summary>
    /// An manageability exception that is thrown when trying to access a feature that Intel AMT does not support it.
    /// </summary>
    public class ManageabilityFeatureNotSupportedException : ManageabilityException
    {
        #region Constructors
        /// <summary>
        /// The message is the fixed prefix followed by s; for s = "KVM" it reads "Attempt to use an
        /// unsupported feature: KVM". A null s yields just the prefix, because C# string
        /// concatenation treats null as empty.
        /// </summary>
        internal ManageabilityFeatureNotSupportedException(String s) :
            base("Attempt to use an unsupported feature: " + s)
        {
        }

        /// <summary>
        /// Same prefixed message, with the cause kept in InnerException; Source is not set on
        /// either overload.
        /// </summary>
        internal ManageabilityFeatureNotSupportedException(String s, Exception inner) :
            base("Attempt to use an unsupported feature: " + s, inner)
        {
        }
        #endregion Constructors
    }

    /// <summary>
    /// An manageability exception that is thrown when inserting illegal value.
    /// </summary>
    public class ManageabilityIllegalInputException : ManageabilityException
    {
        #region Constructors
        /// <summary>
        /// The message always starts with "Attempt to set an invalid value: " followed by s. There
        /// is no overload taking an inner exception.
        /// </summary>
        internal ManageabilityIllegalInputException(String s) :
            base("Attempt to set an invalid value: " + s)
        {
        }
        #endregion Constructors
    }  
       
    /// <summary>
    /// Represents an IDE-R exception.
    /// </summary>
    public class IMRException : ManageabilityException
    {
        #region Fileds
        /// <summary>
        /// Holds the result code given to the constructor; the read-only IMRresult property exposes
        /// it and nothing else writes it.
        /// </summary>
        private IMRResult _IMRResult;
        #endregion Fileds

        #region Properties
        /// <summary>
        /// Gets the 'IMRResult' value
        /// </summary>
        public IMRResult IMRresult { get { return _IMRResult; } }
        #endregion Properties

        #region Constructors
        /// <summary>
        /// The message is the caller's text, ": ", and the table entry at the numeric value of
        /// IMRresult. For a code of 2 and message "Open failed" it reads "Open failed: An invalid
        /// parameter was specified to the function.". A value outside 0 to 38 makes the array
        /// lookup throw IndexOutOfRangeException from this constructor.
        /// </summary>
        internal IMRException(String message, IMRResult IMRresult)
            : base(message + ": " + ErrorsTable[(int)IMRresult])
        {
            // Stored after the base call so callers can inspect the code itself and not parse it
            // out of the message.
            _IMRResult = IMRresult;
        }
        /// <summary>
        /// Same message lookup as the two-argument overload, plus the causing exception; the table
        /// bounds apply in the same way.
        /// </summary>
        internal IMRException(String message, IMRResult IMRresult, Exception inner)
            : base(message + ": " + ErrorsTable[(int)IMRresult], inner)
        {
            // Keeps the raw result code alongside the formatted message.
            _IMRResult = IMRresult;
        }
        #endregion Constructors

        #region Fields
        /// <summary>
        /// The descriptions are indexed by the integer value of an IMRResult, so their positions
        /// must stay in step with that enumeration's numbering. Inserting or removing an entry
        /// shifts every message after it. Static initialization has finished before any instance is
        /// built, so the constructors always read a filled table.
        /// </summary>
        private static String[] ErrorsTable = {  "The requested operation was successfully executed.",
                               "Some unspecified error has occurred while executing the operation.",
                               "An invalid parameter was specified to the function.",
                               "The Redirection Library was not yet initialized.",
                               "The Redirection Library has already been initialized.",
                               "Memory allocation has failed; not enough memory.",
                               "The requested operation is not supported by the library.",
                               "The specified client ID does not exist in the library’s list.",
                               "A client with the specified properties (e.g., IP address) already exists in the library’s list.",
                               "The specified client has not been initialized by the library, although it exists in its list. This indicates an internal error in the library.",
                               "The specified client has already been initialized by the library. This indicates an internal error in the library.",
                               "A session of the requested type (either SOL or IDE-R) is already opened with the specified client.",
                               "There is no open session of the requested type (either SOL or IDE-R) with the specified client.",
                               "A socket error has occurred.",
                               "An internal error has occurred in the protocol handlers in the library.",
                               "An internal error has occurred in the protocol handlers in the library.",
                               "An internal error has occurred while trying to send a packet.",
                               "An unexpected protocol packet has been received.",
                               "A timeout has occurred while trying to execute the operation.",
                               "A corrupted or malformed protocol packet has been received.",
                               "An operating system error has occurred.",
                               "The client uses an IDE-R protocol of a version incompatible with the library’s version.",
                               "An IDE-R command is in progress.",
                               "An error occurred while trying to store client information.",
                               "An unknown library result code was specified.",
                               "Authentication with the client has failed.",
                               "IDER session cannot be established because of unknown reason (Intel AMT sent an “unknown” status).",
                               "The client already has an open session of the relevant function (either SOL or IDE-R) with some other application.",
                               "The library attempted to connect to a host capability that does not support IDE-R.",
                               "General error returned when trying to establish an IDE-R session.",
                               "The function was provided with a buffer with insufficient space to successfully complete the operation.",
                               "The requested operation cannot be executed because the SOL session is in loopback mode.",
                               "The library has failed to establish a TLS connection with the client. There might be a problem verifying the client’s certificate.",
                               "SOCKv5 proxy returned an error.",
                               "Library failed to connect due to authentication error.",
                               "Local enable required before function will succeed.",
                               "Audit log is either full or locked.",
                               "Invalid parameter in function call.",
                               "Command cannot complete until user consent sequence completes."
                            };
        #endregion Fields
    }

    /// <summary>
    /// Represents a KVM exception
    /// </summary>
    public class KVMManageabilityException : ManageabilityException<KVMFailures>
    {
        /// <summary>
        /// KVM failures follow the common pattern; this overload fills every inherited property.
        /// </summary>
        internal KVMManageabilityException(String s, String source, String machineOrigin, KVMFailures failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// No inner exception; the status code, possibly null, is kept.
        /// </summary>
        internal KVMManageabilityException(String s, String source, String machineOrigin, KVMFailures failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// PT_STATUS is not assigned on this path and stays null.
        /// </summary>
        internal KVMManageabilityException(String s, String source, String machineOrigin, KVMFailures failure, String tip)
            :base(s, source, machineOrigin, failure, tip)
        {
        }

        /// <summary>
        /// Without a tip; PT_STATUS is left null.
        /// </summary>
        internal KVMManageabilityException(String s, String source, String machineOrigin, KVMFailures failure)
            : base(s, source, machineOrigin, failure, String.Empty)
        {
        }

        /// <summary>
        /// Keeps the cause without a status code.
        /// </summary>
        internal KVMManageabilityException(String s, String source, String machineOrigin, KVMFailures failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }

    /// <summary>
    /// Represent a Network Admin exception
    /// </summary>
    public class NetworkAdminManageabilityException : ManageabilityException<NetworkAdminFailures>
    {
        /// <summary>
        /// Forwards all arguments with NetworkAdminFailures as the failure type.
        /// </summary>
        internal NetworkAdminManageabilityException(String s, String source, String machineOrigin, NetworkAdminFailures failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }
        /// <summary>
        /// InnerException is null; PT_STATUS takes ptStatus as given.
        /// </summary>
        internal NetworkAdminManageabilityException(String s, String source, String machineOrigin, NetworkAdminFailures failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// Both PT_STATUS and InnerException end up null.
        /// </summary>
        internal NetworkAdminManageabilityException(String s, String source, String machineOrigin, NetworkAdminFailures failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }
        /// <summary>
        /// Inner exception chained; PT_STATUS unset.
        /// </summary>
        internal NetworkAdminManageabilityException(String s, String source, String machineOrigin, NetworkAdminFailures failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represents a Power Management exception
    /// </summary>
    public class PowerPackagesManageabilityException : ManageabilityException<PowerPackagesFailures>
    {
        /// <summary>
        /// Full overload for power failures: every inherited property comes from these arguments.
        /// </summary>
        internal PowerPackagesManageabilityException(String s, String source, String machineOrigin, PowerPackagesFailures failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// No cause chained; status code stored.
        /// </summary>
        internal PowerPackagesManageabilityException(String s, String source, String machineOrigin, PowerPackagesFailures failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// The tip-only form; PT_STATUS reads null.
        /// </summary>
        internal PowerPackagesManageabilityException(String s, String source, String machineOrigin, PowerPackagesFailures failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }
        /// <summary>
        /// Records the inner exception with no status code.
        /// </summary>
        internal PowerPackagesManageabilityException(String s, String source, String machineOrigin, PowerPackagesFailures failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represents a Remote Access exception
    /// </summary>
    public class RemoteAccessManageabiltyException : ManageabilityException<RemoteAccessFailures>
    {
        /// <summary>
        /// All arguments pass through unchanged with RemoteAccessFailures as T.
        /// </summary>
        internal RemoteAccessManageabiltyException(String s, String source, String machineOrigin, RemoteAccessFailures failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// InnerException stays null here.
        /// </summary>
        internal RemoteAccessManageabiltyException(String s, String source, String machineOrigin, RemoteAccessFailures failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// PT_STATUS is left at its default of null.
        /// </summary>
        internal RemoteAccessManageabiltyException(String s, String source, String machineOrigin, RemoteAccessFailures failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }

        /// <summary>
        /// Keeps inner; no status code is stored.
        /// </summary>
        internal RemoteAccessManageabiltyException(String s, String source, String machineOrigin, RemoteAccessFailures failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represents a Remote Platform Erase exception
    /// </summary>
    public class RPEmanageabilityException : ManageabilityException<RPEFailure>
    {
        /// <summary>
        /// Every inherited property is set, with RPEFailure as the failure type.
        /// </summary>
        internal RPEmanageabilityException(String s, String source, String machineOrigin, RPEFailure failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// Status kept, no inner exception.
        /// </summary>
        internal RPEmanageabilityException(String s, String source, String machineOrigin, RPEFailure failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }
        /// <summary>
        /// The empty body leaves all storage to the base; PT_STATUS stays null.
        /// </summary>
        internal RPEmanageabilityException(String s, String source, String machineOrigin, RPEFailure failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {}
        /// <summary>
        /// Chains the cause, leaves PT_STATUS null.
        /// </summary>
        internal RPEmanageabilityException(String s, String source, String machineOrigin, RPEFailure failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represents a System Defense exception
    /// </summary>
    public class ManageabilitySystemDefenseException : ManageabilityException<SDFailures>
    {
        /// <summary>
        /// System Defense policy that caused the error
        /// </summary>
        public String PolicyName { get; private set; }
        
        /// <summary>
        /// The policy name comes last in the argument list, after inner, and is the only field this
        /// subclass adds.
        /// </summary>
        internal ManageabilitySystemDefenseException(String s, String source, String machineOrigin, SDFailures failure, String tip, UInt32? ptStatus, Exception inner, String policyName)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
            // Assigned after the base chain has stored the shared fields; it is set only in
            // overloads that take a policy name.
            PolicyName = policyName;
        }

        /// <summary>
        /// Same as the full form without an inner exception; PolicyName is still recorded.
        /// </summary>
        internal ManageabilitySystemDefenseException(String s, String source, String machineOrigin, SDFailures failure, String tip, UInt32? ptStatus, String policyName)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
            // PolicyName takes the value given, null included.
            PolicyName = policyName;
        }

        /// <summary>
        /// Neither status nor cause: PT_STATUS and InnerException stay null, but PolicyName is set.
        /// </summary>
        internal ManageabilitySystemDefenseException(String s, String source, String machineOrigin, SDFailures failure, String tip, String policyName)
            : base(s, source, machineOrigin, failure, tip)
        {
            // Without this assignment PolicyName would stay null, as it does in the overload that
            // takes no policy name.
            PolicyName = policyName;
        }

        /// <summary>
        /// Without a tip or policy name; PT_STATUS is left null.
        /// </summary>
        internal ManageabilitySystemDefenseException(String s, String source, String machineOrigin, SDFailures failure)
            : base(s, source, machineOrigin, failure, String.Empty)
        {
        }

        /// <summary>
        /// Keeps the inner exception and the policy name; PT_STATUS is not set on this path.
        /// </summary>
        internal ManageabilitySystemDefenseException(String s, String source, String machineOrigin, SDFailures failure, String tip, Exception inner, String policyName)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
            // Recorded last, after the base has filled MachineOrigin, Failure and Tip.
            PolicyName = policyName;
        }
    }
    /// <summary>
    /// Represents a User Consent exception
    /// </summary>
    public class UserConsentManageabilityException : ManageabilityException<UserConsentFailure>
    {
        /// <summary>
        /// User-consent failures reuse the four-overload pattern; this one sets every inherited
        /// property.
        /// </summary>
        internal UserConsentManageabilityException(String s, String source, String machineOrigin, UserConsentFailure failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// No inner exception; ptStatus becomes PT_STATUS.
        /// </summary>
        internal UserConsentManageabilityException(String s, String source, String machineOrigin, UserConsentFailure failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// Neither status nor cause is recorded; both read as null.
        /// </summary>
        internal UserConsentManageabilityException(String s, String source, String machineOrigin, UserConsentFailure failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }

        /// <summary>
        /// Chains the cause; PT_STATUS stays null.
        /// </summary>
        internal UserConsentManageabilityException(String s, String source, String machineOrigin, UserConsentFailure failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
    /// <summary>
    /// Represents a Web Storage exception
    /// </summary>
    public class WebStorageManageabilityException : ManageabilityException<WebStorageFailures>
    {
        /// <summary>
        /// Forwards all seven arguments with WebStorageFailures as T.
        /// </summary>
        internal WebStorageManageabilityException(String s, String source, String machineOrigin, WebStorageFailures failure, String tip, UInt32? ptStatus, Exception inner)
            : base(s, source, machineOrigin, failure, tip, ptStatus, inner)
        {
        }

        /// <summary>
        /// InnerException left null, status stored.
        /// </summary>
        internal WebStorageManageabilityException(String s, String source, String machineOrigin, WebStorageFailures failure, String tip, UInt32? ptStatus)
            : base(s, source, machineOrigin, failure, tip, ptStatus)
        {
        }

        /// <summary>
        /// PT_STATUS is null after this overload runs.
        /// </summary>
        internal WebStorageManageabilityException(String s, String source, String machineOrigin, WebStorageFailures failure, String tip)
            : base(s, source, machineOrigin, failure, tip)
        {
        }

        /// <summary>
        /// Keeps the inner exception with no status code.
        /// </summary>
        internal WebStorageManageabilityException(String s, String source, String machineOrigin, WebStorageFailures failure, String tip, Exception inner)
            : base(s, source, machineOrigin, failure, tip, inner)
        {
        }
    }
}
