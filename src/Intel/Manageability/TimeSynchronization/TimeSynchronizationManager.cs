/*
 * Exposes time synchronization with an Intel AMT device through a WS-Management worker created in
 * the constructor, and every time operation is handed to that worker. Reading or setting network
 * time first fetches the device's Ta0 value through the low-accuracy call. It then either turns
 * Ta0 into a DateTime or sends it back together with the local UTC seconds from GetTm. The
 * sync-state and time-source operations run only on firmware version 9.0 or later. ErrorCode and
 * GetFailure turn device return values into messages and failure kinds, and the worker reaches
 * them by casting its instance manager's TimeSynchronization back to this class.
 */
using Intel.Manageability.Impl;
using System;

namespace Intel.Manageability.TimeSynchronization
{
    internal class TimeSynchronizationManager : BaseImpl, ITimeSynchronization, IDisposable
    {
        private const string AMT_VERSION_3_2 = "3.2";
        /// <summary>
        /// Worker that makes all device calls. It is created once per manager and bound to the same
        /// AMT instance.
        /// </summary>
        private ITimeSynchronizationInternal timeSynchronizationInternal;
        private bool _disposed;

        internal TimeSynchronizationManager(AMTInstanceManager amtInstanceManager) :
            base(amtInstanceManager)
        {
            timeSynchronizationInternal = new TimeSynchronizationWSMAN(this.AMTInstance);
        }

        /// <summary>
        /// Fetches the device's current Ta0 and turns it into a DateTime counted in seconds from
        /// 1970-01-01. A failure in either step is rethrown under this method's name as source. The
        /// rethrow keeps the message, machine origin, failure, tip and inner exception of the
        /// caught exception.
        /// </summary>
        public DateTime GetNetworkTime()
        {
            try
            {
                uint Ta0 = timeSynchronizationInternal.GetLowAccuracyTimeSynch();
                return timeSynchronizationInternal.GetNetworkTime(Ta0);
            }
            catch (TimeSynchronizationManageabilityException ex)
            {
                throw new TimeSynchronizationManageabilityException(ex.Message, "GetNetworkTime", ex.MachineOrigin, ex.Failure, ex.Tip, ex.InnerException);
            }
        }

        /// <summary>
        /// Ta0 is read first because the device's high-accuracy set call takes it back along with
        /// the local time, which GetTm supplies as UTC seconds. Errors are rethrown under this
        /// method's name in the same way as in GetNetworkTime.
        /// </summary>
        public void SetUtcNetworkTime()
        {
            try
            {
                uint Ta0 = timeSynchronizationInternal.GetLowAccuracyTimeSynch();
                timeSynchronizationInternal.SetUtcNetworkTime(GetTm(), Ta0);
            }
            catch (TimeSynchronizationManageabilityException ex)
            {
                throw new TimeSynchronizationManageabilityException(ex.Message, "SetUtcNetworkTime", ex.MachineOrigin, ex.Failure, ex.Tip, ex.InnerException);
            }
        }

        public void SetSyncTimeState(bool enable)
        {
            // Versions below 9.0 are rejected with NotSupported and the worker is never called.
            // The same check guards GetSyncTimeEnabledState and GetTimeSetter.
            if (Utils.Utils.CompareVersions(Version, "9.0") >= 0)
            {
                try
                {
                    timeSynchronizationInternal.SetSyncTimeState(enable);
                }
                catch (TimeSynchronizationManageabilityException ex)
                {
                    throw new TimeSynchronizationManageabilityException(ex.Message, "SetSyncTimeState", ex.MachineOrigin, ex.Failure, ex.Tip, ex.InnerException);
                }
            }
            else
            {
                throw new TimeSynchronizationManageabilityException("SetSyncTimeState is not supported on Intel AMT versions earlier than 9.0", "SetSyncTimeState",
                    this.MachineAddress, TimeSynchronizationFailures.NotSupported, string.Empty);
            }
        }

        public SyncTimeEnabledState GetSyncTimeEnabledState()
        {
            SyncTimeEnabledState syncTimeEnabledState;
            if (Utils.Utils.CompareVersions(Version, "9.0") >= 0)
            {
                try
                {
                    syncTimeEnabledState = timeSynchronizationInternal.GetSyncTimeState();
                }
                catch (TimeSynchronizationManageabilityException ex)
                {
                    throw new TimeSynchronizationManageabilityException(ex.Message, "GetSyncTimeEnabledState", ex.MachineOrigin, ex.Failure, ex.Tip, ex.InnerException);
                }
            }
            else
            {
                throw new TimeSynchronizationManageabilityException("GetSyncTimeEnabledState is not supported on Intel AMT versions earlier than 9.0", "GetSyncTimeEnabledState",
                    this.MachineAddress, TimeSynchronizationFailures.NotSupported, string.Empty);
            }
            return syncTimeEnabledState;
        }

        public TimeSetter GetTimeSetter()
        {
            TimeSetter timeSetter;
            if (Utils.Utils.CompareVersions(Version, "9.0") >= 0)
            {
                try
                {
                    timeSetter = timeSynchronizationInternal.GetTimeSource();
                }
                catch (TimeSynchronizationManageabilityException ex)
                {
                    throw new TimeSynchronizationManageabilityException(ex.Message, "GetTimeSetter", ex.MachineOrigin, ex.Failure, ex.Tip, ex.InnerException);
                }
            }
            else
            {
                throw new TimeSynchronizationManageabilityException("GetTimeSetter is not supported on Intel AMT versions earlier than 9.0", "GetTimeSetter",
                    this.MachineAddress, TimeSynchronizationFailures.NotSupported, string.Empty);
            }
            return timeSetter;
        }

        /// <summary>
        /// calculates Tm.
        /// </summary>
        /// <returns>Tm</returns>
        private static uint GetTm()
        {
            // Epoch shared with GetNetworkTime, so the value computed here and Ta0 are both whole
            // seconds from the same start.
            DateTime ZeroTime = new DateTime(1970, 1, 1, 0, 0, 0);

            TimeSpan UtcNow = DateTime.UtcNow - ZeroTime;

            // Fractions are dropped, so 1.9 seconds after the epoch gives 1. Convert.ToUInt32
            // throws OverflowException for a count beyond the uint range.
            return Convert.ToUInt32(Math.Floor(UtcNow.TotalSeconds));
        }

        /// <summary>
        /// Turns a non-zero device return value into message text for the worker's exceptions. Any
        /// code other than the three listed gets the generic text.
        /// </summary>
        internal string ErrorCode(uint ReturnValue)
        {
            switch (ReturnValue)
            {
                case 0x0001:
                    {
                        return "An internal error occurred in the Intel AMT device during this operation.";
                    }
                case 0x0024:
                    {
                        return "Specified parameter is invalid (return when Ta0>Ta3 or if any of the time values fall outside the valid TimeType range).";
                    }
                case 0x0026:
                    {
                        return "The operation failed because the flash wear-out protection mechanism prevented a write to an NVRAM sector.";
                    }
                default:
                    {
                        return "Failed to perform the operation";
                    }
            }
        }

        /// <summary>
        /// Pairs with ErrorCode to choose the failure kind. 0x0024 gives InvalidParameter, 0x0026
        /// gives FlashWriteLimitExceeded, and every other code, 0x0001 included, gives
        /// GeneralError.
        /// </summary>
        internal TimeSynchronizationFailures GetFailure(uint ReturnValue)
        {
            switch (ReturnValue)
            {
                case 0x0024:
                    {
                        return TimeSynchronizationFailures.InvalidParameter;
                    }
                case 0x0026:
                    {
                        return TimeSynchronizationFailures.FlashWriteLimitExceeded;
                    }
                default:
                    {
                        return TimeSynchronizationFailures.GeneralError;
                    }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
        }

        /// <summary>
        /// Calls Dispose(true) and then removes this object from finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
