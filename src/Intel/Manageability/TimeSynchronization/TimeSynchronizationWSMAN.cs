/*
 * Performs time synchronization calls against the device's AMT_TimeSynchronizationService over
 * WS-Management, using the client and connection taken from the AMT instance manager. Each method
 * builds a fresh reference to that service. It then either invokes one of the service's methods
 * and checks ReturnValue, or fetches the instance and reads one property. Non-zero return values
 * are translated through ErrorCode and GetFailure on the instance manager's
 * TimeSynchronizationManager. Every method wraps any exception in a
 * TimeSynchronizationManageabilityException under its own operation name, so device errors and
 * parse errors reach the caller in the same form.
 */
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Impl;
using System;

namespace Intel.Manageability.TimeSynchronization
{
    internal class TimeSynchronizationWSMAN : CimFrameworkBase, ITimeSynchronizationInternal
    {
        private AMTInstanceManager amt;
        private string machineAddress;
        private string version;

        /// <summary>
        /// Copies the connection details from the instance manager. machineAddress, the host name,
        /// is the machine origin in every exception raised here.
        /// </summary>
        public TimeSynchronizationWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.amt = amtInstanceManager;
            this.Client = amt.WsManClient;
            this.Connection = amt.WsManConnection;
            this.version = amt.MajorVersion + "." + amt.MinorVersion;
            this.machineAddress = amtInstanceManager.ConnectionInfoEX.Host;
        }

        /// <summary>
        /// Sends Ta0 back to the device, with tm passed as both Tm1 and Tm2. Each value is sent as
        /// decimal text.
        /// </summary>
        public void SetUtcNetworkTime(uint tm, uint Ta0)
        {
            // Starts as GeneralError and is replaced only after a non-zero ReturnValue has been
            // mapped. The outer catch therefore keeps the mapped kind for device errors and
            // GeneralError for transport or parse errors.
            TimeSynchronizationFailures failure = TimeSynchronizationFailures.GeneralError;
            try
            {
                IManagedReference timeSynchReference = this.Connection.NewReference("SELECT * FROM AMT_TimeSynchronizationService WHERE Name='Intel(r) AMT Time Synchronization Service'");
                IManagedInstance input = timeSynchReference.CreateMethodInput("SetHighAccuracyTimeSynch"); 
                input.SetProperty("Ta0", Ta0.ToString());
                input.SetProperty("Tm1", tm.ToString());
                input.SetProperty("Tm2", tm.ToString());

                IWsmanItem setHighAccuracyTimeSynchStatus = timeSynchReference.InvokeMethod(input)
                    .GetProperty("ReturnValue");

                // A ReturnValue that is not a decimal number makes uint.Parse throw
                // FormatException, which the catch below wraps as GeneralError.
                if (uint.Parse(setHighAccuracyTimeSynchStatus.ToString()) != 0)
                {
                    String errorMessageDesc = ((TimeSynchronizationManager)this.amt.TimeSynchronization).ErrorCode(uint.Parse(setHighAccuracyTimeSynchStatus.ToString()));
                    failure = ((TimeSynchronizationManager)this.amt.TimeSynchronization).GetFailure(uint.Parse(setHighAccuracyTimeSynchStatus.ToString()));
                    throw new TimeSynchronizationManageabilityException("Detailes:" + errorMessageDesc, "SetUtcNetworkTime", this.machineAddress, failure, "");
                }
            }
            catch (Exception ex)
            {
                // Also catches the exception thrown just above. A device error therefore reaches
                // the caller as "Error: Failed to set the network time, Detailes:" followed by the
                // ErrorCode text, with an empty tip and no inner exception.
                throw new TimeSynchronizationManageabilityException("Error: Failed to set the network time, " + ex.Message, "SetUtcNetworkTime", this.machineAddress, failure, "");
            }
        }

        public DateTime GetNetworkTime(uint Ta0)
        {
            try
            {
                DateTime ZeroTime = new DateTime(1970, 1, 1, 0, 0, 0);

                // Ta0 counts seconds from the epoch; for example, Ta0 = 86400 gives 1970-01-02
                // 00:00:00.
                return ZeroTime.AddSeconds(Ta0);
            }
            catch (Exception ex)
            {
                throw new TimeSynchronizationManageabilityException("Error: Failed to get the network time, " + ex.Message, "GetNetworkTime", machineAddress, TimeSynchronizationFailures.GeneralError, "", ex);
            }

        }

        /// <summary>
        /// Invokes GetLowAccuracyTimeSynch and returns its Ta0 output parameter when ReturnValue is
        /// 0. Non-zero values are mapped and wrapped in the same way as in SetUtcNetworkTime,
        /// including the failure variable surviving the outer catch.
        /// </summary>
        public uint GetLowAccuracyTimeSynch()
        {
            IWsmanItem returnVal;
            IManagedInstance outParams;
            TimeSynchronizationFailures failure = TimeSynchronizationFailures.GeneralError;
            try
            {
                IManagedReference timeSynchReference = this.Connection.NewReference("SELECT * FROM AMT_TimeSynchronizationService WHERE Name='Intel(r) AMT Time Synchronization Service'");
                IManagedInstance input = timeSynchReference.CreateMethodInput("GetLowAccuracyTimeSynch");

                outParams = timeSynchReference.InvokeMethod(input);

                returnVal = outParams.GetProperty("ReturnValue");

                if (uint.Parse(returnVal.ToString()) == 0)
                {
                    return uint.Parse(outParams.GetProperty("Ta0").ToString());
                }
                else
                {
                    String errorMessageDesc = ((TimeSynchronizationManager)this.amt.TimeSynchronization).ErrorCode(uint.Parse(returnVal.ToString()));
                    failure = ((TimeSynchronizationManager)this.amt.TimeSynchronization).GetFailure(uint.Parse(returnVal.ToString()));
                   throw new TimeSynchronizationManageabilityException("Detailes:" + errorMessageDesc, "GetLowAccuracyTimeSynch", machineAddress, failure, "");
   
                }
            }
            catch (Exception ex)
            {
                throw new TimeSynchronizationManageabilityException("Error: Failed to get low accuracy time synch, " + ex.Message,"GetLowAccuracyTimeSynch", machineAddress, failure, "");
            }
        }


        public void SetSyncTimeState(bool enable)
        {
            IWsmanItem returnVal;
            TimeSynchronizationFailures failure = TimeSynchronizationFailures.GeneralError;
            try
            {
                IManagedReference timeSynchReference = this.Connection.NewReference("SELECT * FROM AMT_TimeSynchronizationService WHERE Name='Intel(r) AMT Time Synchronization Service'");
                IManagedInstance input = timeSynchReference.CreateMethodInput("EnableLocalTimeSync");
                // bool.ToString gives "True" or "False", so the value is lowercased and sent as
                // "true" or "false".
                input.SetProperty("Enable", enable.ToString().ToLower());

                returnVal = timeSynchReference.InvokeMethod(input)
                    .GetProperty("ReturnValue");

                if (uint.Parse(returnVal.ToString()) != 0)
                {
                    String errorMessageDesc = ((TimeSynchronizationManager)this.amt.TimeSynchronization).ErrorCode(uint.Parse(returnVal.ToString()));
                    failure = ((TimeSynchronizationManager)this.amt.TimeSynchronization).GetFailure(uint.Parse(returnVal.ToString()));
                    // The source name set here is replaced by SetSyncTimeState when the catch
                    // below wraps this exception.
                    throw new TimeSynchronizationManageabilityException("Details:" + errorMessageDesc, "SetLocalTimeSync", machineAddress, failure, "");
                }
            }
            catch (Exception ex)
            {
                throw new TimeSynchronizationManageabilityException("Error: Failed to set sync time state, " + ex.Message, "SetSyncTimeState", machineAddress, failure, "");
            }
        }

        public SyncTimeEnabledState GetSyncTimeState()
        {
            try
            {
                IManagedReference managedReference = this.Connection.NewReference("SELECT * FROM AMT_TimeSynchronizationService WHERE Name='Intel(r) AMT Time Synchronization Service'");
                // Reads LocalTimeSyncEnabled as an integer. The enum cast keeps any number the
                // device returns, whether or not it is a named member; text that is not an integer
                // is wrapped as GeneralError.
                return (SyncTimeEnabledState)int.Parse(managedReference.Get()
                    .GetProperty("LocalTimeSyncEnabled")
                    .ToString());

            }
            catch (Exception ex)
            {
                throw new TimeSynchronizationManageabilityException("Error: Failed to get sync time state, " + ex.Message, "GetSyncTimeState", machineAddress, TimeSynchronizationFailures.GeneralError, "");
            }
        }

        public TimeSetter GetTimeSource()
        {
            try
            {
                IManagedReference managedReference = this.Connection.NewReference("SELECT * FROM AMT_TimeSynchronizationService WHERE Name='Intel(r) AMT Time Synchronization Service'");
                // Reads TimeSource the same way as GetSyncTimeState reads its property: an integer
                // cast to the enum without a range check.
                return (TimeSetter)int.Parse(managedReference.Get()
                    .GetProperty("TimeSource")
                    .ToString());

            }
            catch (Exception ex)
            {
                throw new TimeSynchronizationManageabilityException("Error: Failed to get the time source, " + ex.Message, "GetTimeSource", machineAddress, TimeSynchronizationFailures.GeneralError, "");
            }
        }


    }
}
