namespace Intel.Manageability.AccessMonitor
{
    /// <summary>
    /// Whether the audit log is locked.
    /// </summary>
    public enum LogState
    {
        Unlocked,
        Locked
    }

    /// <summary>
    /// What the audit log does when it is full.
    /// </summary>
    public enum EventsStoragePolicy
    {
        NoRollOver,
        RollOver,
        RestrictedRollOver
    }

    /// <summary>
    /// How an event is audited.
    /// </summary>
    public enum EventPolicy
    {
        None,
        Critical,
        NonCritical
    }

    /// <summary>
    /// Who triggered an audited event.
    /// </summary>
    public enum EventTrigger
    {
        DigestUser,
        KerberosUser,
        Local,
        KvmDefaultPort
    }
}
