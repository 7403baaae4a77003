/*
 * Performs host-based setup and unprovisioning of an Intel AMT device over WS-Management. The
 * constructor takes its connection, firmware version and host address from the shared
 * AMTInstanceManager. Setup reads the host-based setup service and checks that control mode 1 is
 * allowed and the current mode is 0. It then builds a digest from user "admin", the device's
 * DigestRealm and the new password, invokes Setup with it, and switches both this connection and
 * the manager's WS-Man client to the new credentials. Unprovision invokes full or partial
 * unprovisioning on the setup and configuration service and turns non-zero return values into
 * exceptions.
 */
using Common;
using Common.Utils;
using HLAPI.Interface;
using Intel.Management.Wsman;
using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;
using Intel.Manageability.Utils;
using Intel.Manageability.WSManagement;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace HLAPI.Config
{
    /// <summary>
    /// Configuration Class using WSMAN communication layer
    /// </summary>
    internal class CimConfigWSMAN : CimFrameworkBase
    {
        /// <summary>
        /// Provisioning mode current
        /// </summary>
        private const int PROVISIONING_MODE_CURRENT = 0;

        /// <summary>
        /// version
        /// </summary>
        private string version;

        /// <summary>
        /// Shared manager whose WsManClient credentials Setup overwrites once setup succeeds, so
        /// other users of the manager see the new password too.
        /// </summary>
        private AMTInstanceManager amt;

        /// <summary>
        /// machinename
        /// </summary>
        private string machineAddress;

        /// <summary>
        /// The version is built as "major.minor" text, so major 11 and minor 0 give "11.0".
        /// machineAddress is only used to fill in the exception reports.
        /// </summary>
        public CimConfigWSMAN(AMTInstanceManager amtInstanceManager)
        {
            amt = amtInstanceManager;
            Connection = amt.WsManConnection;
            version = amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString();
            machineAddress = amt.ConnectionInfoEX.Host;
        }

        /// <summary>
        /// Setup
        /// </summary>
        /// <param name="newAdminPassword">New admin password</param>
        /// <returns>Success indication</returns>
        internal void Setup(SecureString newAdminPassword)
        {
            // The same reference serves the Get below and the later CreateMethodInput and
            // InvokeMethod calls, so both act on the one service instance picked by this query.
            IManagedReference references = Connection.NewReference("SELECT * FROM IPS_HostBasedSetupService WHERE Name='Intel(r) AMT Host Based Setup Service'");
            IManagedInstance instance = null;
            try
            {
                instance = references.Get();
                if (instance == null)
                    throw new WsmanException("Failed to get HBP Service instance");
            }
            catch (WsmanException ex)
            {
                // Only WS-Management errors become the not-supported exception, a null instance
                // included.
                throw new ManageabilityHostBasedSetupException(HBPFailures.HostBasedSetupNotSupported.ToString() + ": Machine does not supports Host Based Setup Service", "Setup", machineAddress, HBPFailures.HostBasedSetupNotSupported, "", ex);
            }

            // Stays null when AllowedControlModes is not an array, and the check below then takes
            // the not-supported branch. Each item is parsed as decimal text, so "1" and "2" give
            // [1, 2]. A non-numeric value or one above 255 makes byte.Parse throw, and that
            // exception is not wrapped here.
            byte[] allowedControlModes = null;
            if (instance.GetProperty("AllowedControlModes").IsArray)
            {
                IWsmanItem modes = instance.GetProperty("AllowedControlModes");
                allowedControlModes = new byte[modes.Count];
                int i = 0;
                foreach (IWsmanItem mode in modes)
                {
                    allowedControlModes[i++] = byte.Parse(mode.ToString());
                }
            }

            // Validate the ControlModes
            // Control mode 1 must be allowed and the device must not be in any control mode yet
            if (allowedControlModes != null && Array.Exists(allowedControlModes, e => e == 1) &&
                Convert.ToByte(instance.GetProperty("CurrentControlMode").ToString()) == 0)
            {
                // The digest needs one more WS-Man Get to read the realm, and that call sits
                // outside the try above, so its failures reach the caller unwrapped. The using
                // block disposes the digest as soon as the method has been invoked.
                using (SecureString digestPassword = ComputeDigestPasswordByteArr("admin", newAdminPassword))
                {
                    IManagedInstance setupParams = references.CreateMethodInput("Setup");
                    setupParams.SetProperty("NetAdminPassEncryptionType", 2.ToString());
                    setupParams.SetProperty("NetworkAdminPassword", digestPassword);
                    IManagedInstance ret = references.InvokeMethod(setupParams);
                    // Starts as 4095, so a null result from InvokeMethod is treated as a failure
                    // instead of a success.
                    uint setupRet = 4095u;
                    if (ret != null)
                        setupRet = uint.Parse(ret.GetProperty("ReturnValue").ToString());

                    // Any non-zero code throws, the 4095 default included, and the credentials
                    // below are then left unchanged.
                    if (setupRet != 0u)
                    {
                        throw new ManageabilityHostBasedSetupException(HBPFailures.HostBasedSetupNotSupported.ToString() + ": Function Setup failed", "Setup", machineAddress, HBPFailures.HostBasedSetupNotSupported, "");
                    }
                }
            }
            else
                throw new ManageabilityHostBasedSetupException(HBPFailures.HostBasedSetupNotSupported.ToString() + ": Ignoring the Setup: The client control mode is disabled", "Setup", machineAddress, HBPFailures.HostBasedSetupNotSupported, "");

            // Credentials are switched to the new admin password only after Setup returned 0, so
            // later calls on this connection, and the redirection sessions that read the client's
            // connection info, authenticate with it.
            Connection.Username = "admin";
            Connection.Password = newAdminPassword;
            amt.WsManClient.Connection.UserName = "admin";
            // The WS-Man client gets its own Copy of the SecureString rather than the caller's
            // instance.
            amt.WsManClient.Connection.Password = newAdminPassword.Copy();
        }

        /// <summary>
        /// UnProvision
        /// </summary>
        /// <param name="mode">mode</param>
        /// <returns>Success indication</returns>
        internal void Unprovision(UnprovisionMode mode)
        {
            // Full mode invokes Unprovision with ProvisioningMode set to PROVISIONING_MODE_CURRENT
            // (0). Every other mode invokes PartialUnprovision with no input properties.
            IManagedReference references = Connection.NewReference("SELECT * FROM AMT_SetupAndConfigurationService WHERE Name='Intel(r) AMT Setup and Configuration Service'");

            try
            {
                if (mode == UnprovisionMode.Full)
                {
                    IManagedInstance unprovisionParams = references.CreateMethodInput("Unprovision");
                    unprovisionParams.SetProperty("ProvisioningMode", PROVISIONING_MODE_CURRENT.ToString());
                    // The result is read without a null check, and any ReturnValue other than 0
                    // raises UnprovisionFailed.
                    if (uint.Parse(references.InvokeMethod(unprovisionParams).GetProperty("ReturnValue").ToString()) != 0u)
                    {
                        throw new ManageabilityHostBasedSetupException(HBPFailures.UnprovisionFailed.ToString()+": Unprovisioning failed", "Unprovision", machineAddress, HBPFailures.UnprovisionFailed, "");
                    }
                }
                else
                {
                    IManagedInstance partialUnprovisionParams = references.CreateMethodInput("PartialUnprovision");
                    if (uint.Parse(references.InvokeMethod(partialUnprovisionParams).GetProperty("ReturnValue").ToString()) != 0u)
                    {
                        throw new ManageabilityHostBasedSetupException(HBPFailures.UnprovisionFailed.ToString() + ": Partial Unprovisioning failed", "Unprovision", machineAddress, HBPFailures.UnprovisionFailed, "");
                    }
                }
            }
            catch (WsmanException ex)
            {
                // Only the message and the inner exception of the WS-Man error are carried over,
                // not the WsmanException object itself.
                throw new ManageabilityException(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// To Compute DigestPassword
        /// </summary>
        /// <param name="userName">User Name</param>
        /// <param name="password">Password</param>
        /// <returns>Password digest computed with MD5</returns>
        private SecureString ComputeDigestPasswordByteArr(string userName, SecureString password)
        {

            // A null instance is reported as a WsmanException, which reaches Setup's caller
            // because the call there is not inside a try.
            IManagedReference references = Connection.NewReference("SELECT * FROM AMT_GeneralSettings where InstanceID='Intel(r) AMT: General Settings'");
            IManagedInstance instance = references.Get();
            if (instance == null)
                throw new WsmanException("Failed to get General Setting instance");

            string digestRealm = instance.GetProperty("DigestRealm").ToString();
            return ComputeDigestPassword(userName, password, digestRealm);
        }

        /// <summary>
        /// To Compute DigestPassword
        /// </summary>
        /// <param name="username">User Name</param>
        /// <param name="pass">Password</param>
        /// <param name="digestRealm">digest Realm</param>
        /// <returns>Password digest computed with MD5</returns>
        private SecureString ComputeDigestPassword(string username, SecureString pass, string digestRealm)
        {
            // With a null password, plainPassword stays null and the concatenation below treats it
            // as empty, which gives "admin:<realm>:".
            string plainPassword = null;
            if (pass != null)
            {
                // The unmanaged copy is zeroed and freed in finally, even when the string
                // conversion throws.
                IntPtr passPtr = Marshal.SecureStringToGlobalAllocUnicode(pass);
                try
                {
                    plainPassword = Marshal.PtrToStringUni(passPtr);
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(passPtr);
                }
            }
            // Hashes the UTF-8 bytes of "user:realm:password". MD5 returns 16 bytes, which become
            // 32 lowercase hex characters with the dashes from BitConverter removed.
            string toBeEncrypted = username + ":" + digestRealm + ":" + plainPassword;
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            try
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(toBeEncrypted);
                byte[] outputBytes = md5.ComputeHash(inputBytes);
                // Sent as the lowercase hex text of the hash (the RFC 2617 HA1 form).
                SecureString outputBytesSecureString = BitConverter.ToString(outputBytes).Replace("-", "").ToLowerInvariant().ConvertToSecureString();

                //clear sensitive data in memory
                Array.Clear(inputBytes, 0, inputBytes.Length);
                // The byte buffers are cleared only after the SecureString has been built from
                // them.
                Array.Clear(outputBytes, 0, outputBytes.Length);

                return outputBytesSecureString;
            }
            finally
            {
                // md5 is IDisposable.
                md5.Clear();
                toBeEncrypted = null;
                plainPassword = null;
            }
        }
    }
}
