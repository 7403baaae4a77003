using System;

namespace Intel.Manageability.TimeSynchronization
{
    /// <summary>
    /// Reads and sets the network time of Intel AMT and controls whether the local clock may set it.
    /// </summary>
    public interface ITimeSynchronization
    {
        /// <summary>
        /// Returns the device's network time (UTC).
        /// </summary>
        DateTime GetNetworkTime();

        /// <summary>
        /// Sets the device's network time to the caller's UTC time.
        /// </summary>
        void SetUtcNetworkTime();

        /// <summary>
        /// Enables or disables the setting of the time by the local host (9.0 and later).
        /// </summary>
        void SetSyncTimeState(bool enable);

        /// <summary>
        /// Returns whether the local host may set the time (9.0 and later).
        /// </summary>
        SyncTimeEnabledState GetSyncTimeEnabledState();

        /// <summary>
        /// Returns who set the network time last (9.0 and later).
        /// </summary>
        TimeSetter GetTimeSetter();
    }
}
