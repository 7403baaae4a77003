namespace Intel.Manageability.AgentPresence
{
    using System;

    /// <summary>
    /// Represents an agent presence watchdog.
    /// </summary>
    public class WatchDogExpirationAction
    {
        /// <summary>
        /// Null means no timeout was specified.
        /// </summary>
        private uint? _timeoutInterval;

        /// <summary>Initializes a new instance of the WatchDogExpirationAction class. Represents an agent presence watchdog</summary> 
        /// <param name="heciWatchDogExpirationAction">comment: heciWatchDogExpirationAction type: uint heci action</param>
        /// <param name="agentPresenceWatchDogExpirationAction">comment: agentPresenceWatchDogExpirationAction type: uint agent presence action</param>
        /// <param name="timeoutInterval">comment: timeoutInterval type: uint expiration timeout for watchdog</param>
        /// <param name="ReArmReset">comment: ReArmReset type: bool reset else enable</param>
        public WatchDogExpirationAction(ExpirationAction heciWatchDogExpirationAction,
                                       ExpirationAction agentPresenceWatchDogExpirationAction,
                                       uint? timeoutInterval,
                                       bool? reArmReset)
        {
            // Assigning through the property applies the 86400-second limit during construction as
            // well.
            this.HeciWatchDogExpirationAction = heciWatchDogExpirationAction;
            this.AgentPresenceWatchDogExpirationAction = agentPresenceWatchDogExpirationAction;
            this.TimeoutInterval = timeoutInterval;
            this.ReArmReset = reArmReset;
        }

        /// <summary>Initializes a new instance of the WatchDogExpirationAction class without timeout. Represents an agent presence watchdog</summary> 
        /// <param name="HeciWatchDogExpirationAction">comment: heciWatchDogExpirationAction type: uint heci action</param>
        /// <param name="AgentPresenceWatchDogExpirationAction">comment: agentPresenceWatchDogExpirationAction type: uint agent presence action</param>
        /// <param name="ReArmReset">comment: ReArmReset type: bool reset else enable</param>
        public WatchDogExpirationAction(ExpirationAction heciWatchDogExpirationAction,
                                       ExpirationAction agentPresenceWatchDogExpirationAction,
                                       bool? reArmReset)
            : this(
                  heciWatchDogExpirationAction, agentPresenceWatchDogExpirationAction, timeoutInterval: null,
                  reArmReset: reArmReset)
        { }

        /// <summary>Initializes a new instance of the WatchDogExpirationAction class reset rearm defaults to false. Represents an agent presence watchdog</summary> 
        /// <param name="HeciWatchDogExpirationAction">comment: heciWatchDogExpirationAction type: uint heci action</param>
        /// <param name="AgentPresenceWatchDogExpirationAction">comment: agentPresenceWatchDogExpirationAction type: uint agent presence action</param>
        /// <param name="TimeoutInterval">comment: timeoutInterval type: uint expiration timeout for watchdog</param>
        public WatchDogExpirationAction(ExpirationAction heciWatchDogExpirationAction,
                                       ExpirationAction agentPresenceWatchDogExpirationAction,
                                       uint? timeoutInterval)
            : this(
                  heciWatchDogExpirationAction, agentPresenceWatchDogExpirationAction, timeoutInterval: timeoutInterval,
                  reArmReset: null)
        { }

        /// <summary>Initializes a new instance of the WatchDogExpirationAction class reset rearm defaults to false. Represents an agent presence watchdog</summary> 
        /// <param name="HeciWatchDogExpirationAction">comment: heciWatchDogExpirationAction type: uint heci action</param>
        /// <param name="AgentPresenceWatchDogExpirationAction">comment: agentPresenceWatchDogExpirationAction type: uint agent presence action</param>
        public WatchDogExpirationAction(ExpirationAction heciWatchDogExpirationAction,
                                       ExpirationAction agentPresenceWatchDogExpirationAction)
            : this(
                  heciWatchDogExpirationAction, agentPresenceWatchDogExpirationAction, timeoutInterval: null,
                  reArmReset: null)
        { }

        /// <summary>Description comment for HeciWatchDogExpirationAction</summary>
        public ExpirationAction HeciWatchDogExpirationAction { get; set; }

        /// <summary>comment: PreArmWatchDogExpirationAction type: uint agent presence watchdog prerm expiration action</summary>
        public ExpirationAction AgentPresenceWatchDogExpirationAction { get; set; }

        /// <summary>Timeout interval in seconds before watchdog expiration</summary>
        public uint? TimeoutInterval
        {
            get { return _timeoutInterval; }
            set
            {
                // Valid range is 0 to 86400 seconds, which is 24 hours. A null value passes,
                // because a lifted comparison with null is false. For example, 86401 throws.
                if (value > 86400)
                {
                    // The message is passed as the parameter-name argument of
                    // ArgumentOutOfRangeException.
                    throw new ArgumentOutOfRangeException("Max timeout value is 86400 seconds (24 hours)");
                }
                _timeoutInterval = value;
            }
        }

        /// <summary>If true AMT reset as action for expiration, else ignored action and rearmed again by firmware.</summary>
        public bool? ReArmReset { get; set; }
    }
}
