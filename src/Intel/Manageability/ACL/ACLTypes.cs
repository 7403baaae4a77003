using System.Collections.Generic;

namespace Intel.Manageability.ACL
{
    /// <summary>
    /// Where a user may connect from.
    /// </summary>
    public enum AccessPermission : uint
    {
        LocalAccess = 1,
        NetworkAccess = 2,
        AnyAccess = 3,
    }

    /// <summary>
    /// A group of device operations that a user may be granted.
    /// </summary>
    public enum Realm : uint
    {
        Redirection,
        PTAdministration,
        HardwareAsset,
        RemoteControl,
        Storage,
        EventManager,
        StorageAdministration,
        AgentPresenceLocal,
        AgentPresenceRemote,
        CircuitBreaker,
        NetworkTime,
        GeneralInfo,
        EventLogReader,
        UserAccessControl,
    }

    /// <summary>
    /// A digest user: its name, realms and access. The default value (null UserName) stands for
    /// "no digest user".
    /// </summary>
    public struct DigestEntry
    {
        public string UserName { get; set; }

        public List<Realm> Realms { get; set; }

        public AccessPermission Access { get; set; }
    }

    /// <summary>
    /// A Kerberos user: its SID in Base64, realms and access. The default value (null
    /// UserNameOrSID) stands for "no Kerberos user".
    /// </summary>
    public struct KerberosEntry
    {
        public KerberosEntry(string userNameOrSID, List<Realm> realms, AccessPermission access)
        {
            UserNameOrSID = userNameOrSID;
            Realms = realms;
            Access = access;
        }

        public string UserNameOrSID { get; private set; }

        public List<Realm> Realms { get; private set; }

        public AccessPermission Access { get; private set; }
    }
}
