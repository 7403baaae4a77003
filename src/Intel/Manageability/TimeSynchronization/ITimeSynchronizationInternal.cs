using System;

namespace Intel.Manageability.TimeSynchronization
{
    /// <summary>
    /// The device calls of the time synchronization feature.
    /// </summary>
    internal interface ITimeSynchronizationInternal
    {
        uint GetLowAccuracyTimeSynch();

        DateTime GetNetworkTime(uint Ta0);

        void SetUtcNetworkTime(uint tm, uint Ta0);

        void SetSyncTimeState(bool enable);

        SyncTimeEnabledState GetSyncTimeState();

        TimeSetter GetTimeSource();
    }
}
