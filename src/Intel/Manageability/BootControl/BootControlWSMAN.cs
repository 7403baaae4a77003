using System;
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;

namespace Intel.Manageability.BootControl
{
    /// <summary>
    /// WS-Management calls for the next boot: the flags are written to AMT_BootSettingData, and
    /// CIM_BootService.SetBootConfigRole makes that configuration the one for the next boot.
    /// </summary>
    internal class BootControlWSMAN : CimFrameworkBase, IBootControlInternal
    {
        /// <summary>
        /// Makes no device call, so it is safe inside other backends' constructors.
        /// </summary>
        public BootControlWSMAN(AMTInstanceManager amtInstanceManager)
        {
            this.Client = amtInstanceManager.WsManClient;
            this.Connection = amtInstanceManager.WsManConnection;
        }

        public void SetNextBoot(BootOptionsFlags bootOptions)
        {
            try
            {
                // Read-modify-write, so the other boot settings are sent back unchanged.
                IManagedReference bootSettingReference = Connection.NewReference("AMT_BootSettingData");
                IManagedInstance bootSetting = bootSettingReference.Get();
                bootSetting.SetProperty("ConfigurationDataReset", FlagText(bootOptions, BootOptionsFlags.ConfigurationDataReset));
                bootSetting.SetProperty("UserPasswordBypass", FlagText(bootOptions, BootOptionsFlags.UserPasswordBypass));
                bootSetting.SetProperty("LockSleepButton", FlagText(bootOptions, BootOptionsFlags.LockSleepButton));
                bootSettingReference.Put(bootSetting);

                IManagedReference bootConfigReference = Connection.NewReference("CIM_BootConfigSetting");
                bootConfigReference.AddSelector("InstanceID", "Intel(r) AMT: Boot Configuration 0");
                IManagedReference bootServiceReference = Connection.NewReference("CIM_BootService");
                IManagedInstance input = bootServiceReference.CreateMethodInput("SetBootConfigRole");
                input.SetProperty("BootConfigSetting", bootConfigReference);
                // Role 1: the configuration applies to the next boot only.
                input.SetProperty("Role", "1");
                string returnValue = bootServiceReference.InvokeMethod(input).GetProperty("ReturnValue").ToString();
                if (returnValue != "0")
                {
                    throw new ManageabilityException("SetBootConfigRole returned " + returnValue);
                }
            }
            catch (Exception e)
            {
                throw new ManageabilityException("Failed to set the next boot options", e, "SetNextBoot");
            }
        }

        /// <summary>
        /// "true" or "false": booleans are sent as lowercase text.
        /// </summary>
        private static string FlagText(BootOptionsFlags bootOptions, BootOptionsFlags flag)
        {
            return ((bootOptions & flag) != 0) ? "true" : "false";
        }
    }
}
