/*
 * Reads and changes the active power scheme and the idle wake timeout of a managed system over
 * WS-Management, wrapping failures in PowerPackagesManageabilityException tagged with the
 * connection address. GetPowerPackage and SetPowerPackage both walk the CIM_ElementSettingData
 * associations of the computer system named 'Intel(r) AMT', following each SettingData reference
 * that is an AMT_SystemPowerScheme. The timeout methods read or rewrite the IdleWakeTimeout
 * property of the AMT_GeneralSettings instance. ConvertFromEnumValueToString turns an enum choice
 * into one of four fixed scheme strings, picking the desktop-named or mobile-named pair from the
 * Dedicated property of the managed system. Client and Connection, set in the constructor, are
 * shared by every call.
 */
using System;
using Intel.Manageability.Impl;
using Intel.Manageability.PowerPackages;
using Intel.Manageability.Exceptions;
using Intel.Management.Wsman;

namespace Intel.Manageability.CimFrameworkSPIImpl
{
    internal class PowerPackagesWSMAN : CimFrameworkBase, IPowerPackagesInternal
    {
        /// <summary>
        /// Copied from the connection at construction so that each exception raised here can report
        /// which machine failed.
        /// </summary>
        string machineAddress = null;

        /// <summary>
        /// Fixed scheme strings returned by ConvertFromEnumValueToString, two for each branch of
        /// its Dedicated test.
        /// </summary>
        const string MOBILE_ME_IS_ACTIVE_ONLY_IN_S0 = "djmXEQtWUEOIcJgS85G1YA==";
        const string MOBILE_ME_IS_ACTIVE_IN_S0_CAN_WAKE_S3_S4_S5 = "MIAN7gnAeEOvKHhootu+Og==";
        const string DESKTOP_ME_IS_ACTIVE_ONLY_IN_S0 = "lE+DEvsQT9yWjh4jKwyQZQ==";
        const string DESKTOP_ME_IS_ACTIVE_ONLY_IN_S0_CAN_WAKE_S3_S4_S5 = "cyJzRiPcQy+pihPTeYLYVQ==";

        /// <summary>
        /// The instance manager must already hold a WS-Man connection; reading
        /// WsManConnection.Address here means a manager without one fails at construction.
        /// </summary>
        public PowerPackagesWSMAN(AMTInstanceManager amtInstance)
        {
            Client = amtInstance.WsManClient;
            Connection = amtInstance.WsManConnection;
            machineAddress = amtInstance.WsManConnection.Address;
        }


        /// <summary>
        /// Will get PowerPackage.
        /// </summary>
        public string GetPowerPackage()
        {
            foreach (IWsmanItem elementSettingData in GetElementSettingDataInstances())
            {
                IManagedInstance elementSettingDataObject = elementSettingData.Object;

                // Only an association with IsCurrent equal to "1" counts, and its SettingData must
                // point at an AMT_SystemPowerScheme; the referenced scheme is fetched with a
                // second Get to read its SchemeGUID, and the first match ends the search.
                if (elementSettingDataObject.GetProperty("IsCurrent").ToString() == "1" && elementSettingDataObject.GetProperty("SettingData").IsA("AMT_SystemPowerScheme"))
                {
                    //now get the SchemeGUID from the SettingData property

                    return elementSettingDataObject.GetProperty("SettingData").Ref.Get().GetProperty("SchemeGUID").ToString();
                }
            }

            // Reached when the enumeration is empty or no current power scheme association is
            // found.
            throw new PowerPackagesManageabilityException("Current PowerPackage was not found", "GetPowerPackage", machineAddress, PowerPackagesFailures.GeneralError, string.Empty);
        }


        /// <summary>
        /// Will set the power scheme to the one specified by GUID.
        /// </summary>
        /// <param name="powerPackageGuid">The GUID used to set the power scheme.</param>
        public void SetPowerPackage(string powerPackageGuid)
        {
            foreach (IWsmanItem elementSettingData in GetElementSettingDataInstances())
            {
                IManagedInstance elementSettingDataObject = elementSettingData.Object;

                // Unlike GetPowerPackage, IsCurrent is not checked here: every power scheme linked
                // to the system is a candidate, and the one whose SchemeGUID compares equal to the
                // argument is chosen.
                if (elementSettingDataObject.GetProperty("SettingData").IsA("AMT_SystemPowerScheme"))
                {
                    IManagedInstance powerScheme = elementSettingDataObject.GetProperty("SettingData").Ref.Get();

                    //Check if the GUID of the PPackage instance == powerPackageGuid
                    if (powerScheme.GetProperty("SchemeGUID").ToString().CompareTo(powerPackageGuid) == 0)
                    {
                        IManagedReference settingDataReference = elementSettingDataObject.GetProperty("SettingData").Ref;
                        // No input properties are set; the reference to the chosen scheme is what
                        // selects it.
                        IManagedInstance inputParams = settingDataReference.CreateMethodInput("SetPowerScheme");
                        try
                        {
                            // The method output replaces inputParams, so the catch block reads
                            // ReturnValue from the output when the call returned, or from the
                            // unsent input when InvokeMethod itself threw; the IsNull check there
                            // reports no code when the property is unset.
                            inputParams = settingDataReference.InvokeMethod(inputParams);
                            // A nonzero ReturnValue is carried as the exception's numeric code, so
                            // a ReturnValue of "1" becomes 1.
                            if (inputParams.GetProperty("ReturnValue").ToString() != "0")
                                throw new PowerPackagesManageabilityException("Failed to invoke SetPowerScheme function", "SetPowerPackage", machineAddress, PowerPackagesFailures.GeneralError, "You may have exceeded your Flash write limit.", Convert.ToUInt32(inputParams.GetProperty("ReturnValue").ToString()));
                            // Stops after the first matching scheme, so SetPowerScheme is invoked
                            // at most once per call.
                            return;
                        }
                        catch (Exception e)
                        {
                            throw new PowerPackagesManageabilityException("Failed to invoke SetPowerScheme function", "SetPowerPackage", machineAddress, PowerPackagesFailures.GeneralError, "You may have exceeded your Flash write limit.", inputParams.GetProperty("ReturnValue").IsNull ? (uint?)null : Convert.ToUInt32(inputParams.GetProperty("ReturnValue").ToString()), e);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Will get the inactivity timeout.
        /// </summary>
        public uint GetInactivityTimeout()
        {
            // The query names the AMT_GeneralSettings instance by its fixed InstanceID; the
            // reference is resolved only when Get runs inside the try.
            IManagedReference generalSettingReference = Connection.NewReference("SELECT * FROM AMT_GeneralSettings WHERE InstanceID='Intel(r) AMT: General Settings'");
            try
            {
                // IdleWakeTimeout is parsed as an unsigned 32-bit number, so a non-numeric or
                // negative value lands in the catch and is reported as a general error.
                return Convert.ToUInt32(generalSettingReference.Get().GetProperty("IdleWakeTimeout").ToString());
            }
            catch (Exception e)
            {
                throw new PowerPackagesManageabilityException("Failed to get the GeneralSetting instance", "GetInactivityTimeout", machineAddress, PowerPackagesFailures.GeneralError, string.Empty, e);
            }
        }


        /// <summary>
        /// Will set the inacitivity timeout.
        /// </summary>
        /// <param name="InactivityTimeout">Inactivity timeout in seconds.</param>
        public void SetInactivityTimeout(uint InactivityTimeout)
        {
            IManagedInstance generalSetting;
            // Read-modify-write: the whole instance is fetched, one property changed, and the
            // whole instance written back with Put, so its other settings keep their current
            // values; failure at either step reports TimeOutSetError.
            IManagedReference generalSettingReference = Connection.NewReference("SELECT * FROM AMT_GeneralSettings WHERE InstanceID='Intel(r) AMT: General Settings'");
            try
            {
                generalSetting = generalSettingReference.Get();
            }
            catch (Exception e)
            {
                throw new PowerPackagesManageabilityException("Failed to get the GeneralSetting instance", "SetInactivityTimeout", machineAddress, PowerPackagesFailures.TimeOutSetError, string.Empty, e);
            }

            // The timeout is stored as decimal text, so 600 becomes "600".
            generalSetting.SetProperty("IdleWakeTimeout", InactivityTimeout.ToString());
            try
            {
                generalSettingReference.Put(generalSetting);
            }
            catch (Exception e)
            {
                throw new PowerPackagesManageabilityException("Failed to set the InactivityTimeout", "SetInactivityTimeout", machineAddress, PowerPackagesFailures.TimeOutSetError, string.Empty, e);
            }
        }


        /// <summary>
        /// Will convert the supported power packages to strings.
        /// </summary>
        /// <param name="powerPackage">Power package to be deciphered.</param>
        public string ConvertFromEnumValueToString(SupportedSetPowerPackage powerPackage)
        {
            // Dedicated is fetched from the ManagedSystem computer system on every call; when it
            // reads 32 the desktop-named pair is used, otherwise the mobile-named pair, and a
            // value outside the Int16 range makes ToInt16 throw.
            if (Convert.ToInt16(Connection.NewReference("SELECT * FROM CIM_ComputerSystem WHERE Name='ManagedSystem'").Get().GetProperty("Dedicated").ToString()) == 32)
            {
                // Only MOBILE_ME_IS_ACTIVE_ONLY_IN_S0 maps to the active-only string; every other
                // enum value maps to the can-wake string.
                return powerPackage == SupportedSetPowerPackage.MOBILE_ME_IS_ACTIVE_ONLY_IN_S0 ? DESKTOP_ME_IS_ACTIVE_ONLY_IN_S0 : DESKTOP_ME_IS_ACTIVE_ONLY_IN_S0_CAN_WAKE_S3_S4_S5;
            }
            else
            {
                return powerPackage == SupportedSetPowerPackage.MOBILE_ME_IS_ACTIVE_ONLY_IN_S0 ? MOBILE_ME_IS_ACTIVE_ONLY_IN_S0 : MOBILE_ME_IS_ACTIVE_IN_S0_CAN_WAKE_S3_S4_S5;
            }
        }




        #region Private methods

        /// <summary>
        /// Returns the CIM_ElementSettingData associations whose ManagedElement is the 'Intel(r)
        /// AMT' computer system; both public power package methods iterate this result.
        /// </summary>
        private IWsmanEnumeration GetElementSettingDataInstances()
        {
            IManagedReference computerSystemInstanceByName = Connection.NewReference("SELECT * FROM CIM_ComputerSystem WHERE Name='Intel(r) AMT'");
            IManagedReference elementSettingDataReference = Connection.NewReference("SELECT * FROM CIM_ElementSettingData");
            // The selector value is a reference rather than a key, so associations are matched by
            // their ManagedElement endpoint.
            elementSettingDataReference.AddSelector("ManagedElement", computerSystemInstanceByName);
            try
            {
                // The DMTF selector filter dialect asks the service to apply the selectors when
                // enumerating.
                return elementSettingDataReference.Enumerate("http://schemas.dmtf.org/wbem/wsman/1/wsman/SelectorFilter", null);
            }
            catch (Exception e)
            {
                throw new PowerPackagesManageabilityException("Failed to get ElementSettingData instances", "GetPowerPackage", machineAddress, PowerPackagesFailures.GeneralError, string.Empty, e);
            }
        }

        #endregion
    }
}
