/*
 * Internal enum of AMT feature areas with no explicit values, so each member's number is its
 * position, from HardwareAsset at 0 to EventLog at 20.
 */
namespace Intel.Manageability.Impl
{
    enum AMTFeatures
    {
        HardwareAsset,
        Storage,
        Redirection,
        Power,
        KVM,
        BootControl,
        Unknown,
        AgentPresence,
        Alarmclock,
        ACL,
        GeneralInfo,
        SystemDefence,
        TimeSynchronization,
        PETEvents,
        WSEventing,
        PowerPackages,
        Wireless,
        UserConsent,
        AccessMonitor,
        RemoteAccess,
        EventLog
    }
}
