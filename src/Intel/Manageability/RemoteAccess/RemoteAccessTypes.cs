namespace Intel.Manageability.RemoteAccess
{
    /// <summary>
    /// Kind of a remote access trigger; sent to the device as its number (Trigger).
    /// </summary>
    public enum TriggerType
    {
        /// <summary>
        /// The user asks for the connection.
        /// </summary>
        UserInitiated = 0,

        /// <summary>
        /// An alert opens the connection.
        /// </summary>
        Alert = 1,

        /// <summary>
        /// The connection is opened at set times.
        /// </summary>
        Periodic = 2
    }

    /// <summary>
    /// Where the user may ask for a user initiated connection. Each value is the RequestedState
    /// sent to AMT_UserInitiatedConnectionService, which reports it back as EnabledState.
    /// </summary>
    public enum UserInitiatedPermission
    {
        /// <summary>
        /// Neither from BIOS nor from the operating system.
        /// </summary>
        DisableAll = 32768,

        /// <summary>
        /// From BIOS only.
        /// </summary>
        EnableFromBiosOnly = 32769,

        /// <summary>
        /// From the operating system only.
        /// </summary>
        EnableFromOperationSystemOnly = 32770,

        /// <summary>
        /// From BIOS and from the operating system.
        /// </summary>
        EnableAll = 32771
    }

    /// <summary>
    /// How Intel AMT authenticates to an MPS; sent as AuthMethod.
    /// </summary>
    internal enum AuthenticationMethod
    {
        TLSMutual = 1,
        UserName_Password = 2
    }

    /// <summary>
    /// Whether an MPS serves a trigger outside the enterprise network, inside it, or both; read
    /// from the MpsType of AMT_RemoteAccessPolicyAppliesToMPS.
    /// </summary>
    internal enum MpsType
    {
        External = 0,
        Internal = 1,
        Both = 2
    }

    /// <summary>
    /// Trigger for a connection the user asks for
    /// </summary>
    public class UserInitiatedTrigger : Trigger
    {
        /// <summary>
        /// User initiated trigger constructor
        /// </summary>
        /// <param name="tunnelLifeTime">Tunnel life time in minutes</param>
        /// <param name="permission">Where the user may ask for the connection</param>
        public UserInitiatedTrigger(uint tunnelLifeTime, UserInitiatedPermission permission)
            : base(tunnelLifeTime, TriggerType.UserInitiated)
        {
            Permission = permission;
        }

        /// <summary>
        /// Where the user may ask for the connection
        /// </summary>
        public UserInitiatedPermission Permission { get; private set; }
    }
}
