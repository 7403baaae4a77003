/*
 * Builds IAMTInstance objects for a remote or local Intel AMT machine, turning construction
 * failures into ManageabilityException. CreateEX and the obsolete ConnectionInfo overloads connect
 * to a given machine, and those overloads all lead into the three-argument Create. The
 * parameterless Create instead reads local administrator credentials through WMI and connects to
 * 127.0.0.1.
 */
using System;
using System.Management;
using System.Security;
using Common.Utils;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Impl;

namespace Intel.Manageability {
    /// <summary>
    /// Factory class for AMT instance
    /// </summary>
    public static class AMTInstanceFactory {
        /// <summary>
        /// A failure whose message contains "404" gets a hint that the machine may not exist; every
        /// other failure keeps its own message.
        /// </summary>
        public static IAMTInstance CreateEX(ConnectionInfoEX info) {
            try {
                return new AMTInstanceManager(info, false);
            }
            catch (Exception e) {
                if (e.Message.Contains("404")) {
                    throw new ManageabilityException("Unable to connect: check if the machine exist " + e.Message, e);
                }

                throw new ManageabilityException(e.Message, e);
            }
        }

        [Obsolete("Create method with ConnectionInfo has been deprecated. Use CreateEx instead.", false)]
        public static IAMTInstance Create(ConnectionInfo info) {
            // Uses "ws-man" as the default transport and passes no certificate password.
            return Create(info, "ws-man");
        }

        [Obsolete("Create method with ConnectionInfo class has been deprecated. Use CreateEx instead.", false)]
        public static IAMTInstance CreateWithCertificatePassword(ConnectionInfo info, String certPassword) {
            return Create(info, "ws-man", certPassword);
        }

        [Obsolete("Create method with ConnectionInfo class has been deprecated. Use CreateEx instead.", false)]
        public static IAMTInstance Create(ConnectionInfo info, string transport) {
            return Create(info, transport, (string)null);
        }
        [Obsolete("Create method with ConnectionInfo class has been deprecated. Use CreateEx instead.", false)]
        public static IAMTInstance Create(ConnectionInfo info, string transport, string certPassword) {
            try {
                // The instance owns the ManagedSystem and disposes it, also when its constructor
                // fails.
                ManagedSystem managedSystem = new ManagedSystem(info, transport);
                return new AMTInstanceManager(managedSystem, certPassword, false);
            }
            catch (Exception e) {
                if (e.Message.Contains("404")) {
                    throw new ManageabilityException("Unable to connect: check if the machine exist " + e.Message, e);
                }

                throw new ManageabilityException(e.Message, e);
            }
        }

        public static IAMTInstance Create() {
            string username;
            SecureString password;
            GetOsAdminCridentials(out username, out password);

            // Connects to the local machine with digest authentication and the WMI-supplied
            // credentials, passing true where CreateEX passes false.
            return new AMTInstanceManager(new ConnectionInfoEX("127.0.0.1", username, password, false, string.Empty, ConnectionInfoEX.AuthMethod.Digest, null, null, null, false), true);
        }

        /// <summary>
        /// Any failure, including the not-found throw inside the using block, is replaced by the
        /// catch-all with the same message, so the original cause is not attached.
        /// </summary>
        private static void GetOsAdminCridentials(out string username, out SecureString password) {
            ManagementClass AdminCredentials = null;
            try {
                using(AdminCredentials = new ManagementClass(@"ROOT\Intel_ME:OOB_Service")) {

                    ManagementBaseObject OOB_Params = AdminCredentials.InvokeMethod("GetLocalAdminCredentials", null, null);

                    // A null result from GetLocalAdminCredentials means no credentials were
                    // returned, which is reported as not found.
                    if(OOB_Params != null) {
                        username = OOB_Params["Username"].ToString();
                        password = Common.Utils.SecureStringExtensions.ConvertToSecureString(OOB_Params["Password"].ToString());
                        return;
                    }

                    throw new ManageabilityException("OsAdmin credentials not found.  Please check that you are running the sample from local and WMI provider is installed.");
                }

            }
            catch {
                throw new ManageabilityException("OsAdmin credentials not found.  Please check that you are running the sample from local and WMI provider is installed.");
            }
        }
    }
}
