/*
 * Declares one enum of failure kinds for each manageability area, from access monitoring to web
 * storage. No member is given a value, so C# numbers each enum from 0 in the order written. The
 * first member of every enum is therefore 0, and a field of any of these types that was never set
 * reads as that first member.
 */
namespace Intel.Manageability.Exceptions
{
    // The failure kinds carried by the exceptions in ManageabilityExceptions.cs.

    public enum AccessMonitorFailure
    {
        /// <summary>
        /// Wherever an enum here has a GeneralError member, it is listed first, so it is both the 0
        /// value and the default.
        /// </summary>
        GeneralError,
    }

    public enum ACLFailures
    {
        GeneralError,
        InvalidUserName,
        UserEntryAlreadyExists,
        UserNameDoesNotExists,
    }

    public enum AgentPresenceFailure
    {
        GeneralError,
        AgentDoesNotExist,
        DuplicateAgent,
        MaxLimitReached,
        NotSupported,
        PolicyDoesNotExist,
    }

    public enum AlarmClockFailure
    {
        GeneralError,
        InvalidInput,
        MaxLimitReached,
        NotExist,
        NotSupported,
    }

    public enum CertificateManagementFailures
    {
        GeneralError,
    }

    public enum HBPFailures
    {
        /// <summary>
        /// This enum has no GeneralError, so HostBasedSetupNotSupported takes the value 0 and is
        /// what an unset HBPFailures field shows.
        /// </summary>
        HostBasedSetupNotSupported,
        UnprovisionFailed,
    }

    public enum EventLogFailures
    {
        GeneralError,
    }

    public enum EventsFailures
    {
        GeneralError,
    }

    public enum PETEventsFailures
    {
        /// <summary>
        /// Values follow the written order: AccessDenied is 1, DuplicateSubscription 2, and
        /// SubscriptionDoesNotExist 8. Appending a member keeps these numbers, while inserting one
        /// earlier shifts every later value.
        /// </summary>
        GeneralError,
        AccessDenied,
        DuplicateSubscription,
        FilterDoesNotExist,
        FiltersMaxLimitReached,
        IPv6DoesNotSupported,
        IllegalInput,
        SubscribersMaxLimitReached,
        SubscriptionDoesNotExist,
    }

    public enum WSEventsFailures
    {
        GeneralError,
        InvalidParameter,
    }

    public enum GeneralInfoFailure
    {
        GeneralError,
        Unsupported,
    }

    public enum KVMFailures
    {
        /// <summary>
        /// KVMError, not a GeneralError member, is the 0 value and default of this enum.
        /// </summary>
        KVMError,
        DefaultPortNotSupported,
        IllegalInput,
        KVMDisabledInMEBx,
        KVMInterfaceIsDisable,
        KVMRequestStateChangeFailed,
        Notsupported,
        RFBPasswordWasNotSet,
        ScreenNotAvailable,
    }

    public enum NetworkAdminFailures
    {
        GeneralError,
        IPv6NotSupported,
        Invalid,
        NotSupported,
        WirelessNotSupported,
    }

    public enum PowerPackagesFailures
    {
        GeneralError,
        TimeOutSetError,
    }

    public enum RemoteAccessFailures
    {
        GeneralError,
        DoesNotExist,
        DuplicateTrigger,
        InvalidCertificate,
        InvalidParameters,
        MPSMaxLimitReached,
    }

    public enum RPEFailure
    {
        GeneralError,
        NotSupported,
    }

    public enum SDFailures
    {
        /// <summary>
        /// InternalError is 0 here, so an SDFailures value that was never assigned reads as
        /// InternalError.
        /// </summary>
        InternalError,
        AMTCapabilitiesLimitation,
        AMTFailure,
        NoPolicyIsActive,
        NoPolicyIsEnabled,
        NotEnabledNetworkInterface,
        NotSupported,
        PolicyAppearesMoreThanOnce,
        PolicyNotChanged,
        PolicyNotFound,
    }

    public enum UserConsentFailure
    {
        GeneralError,
        Blocked,
        InvalidInput,
        InvalidState,
        NotSupported,
        WrongCode,
    }

    public enum WebStorageFailures
    {
        GeneralError,
    }
}
