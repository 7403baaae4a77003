using System.Security;
using HLAPI.Wireless;
using Intel.Manageability.ACL;
using Intel.Manageability.CertificateManagement;
using Intel.Manageability.NetworkAdmin;

namespace HLAPI.Interface
{
    /// <summary>
    /// The configuration functionality of Intel AMT: its sub-features, host based setup and
    /// unprovisioning.
    /// </summary>
    public interface IConfig
    {
        /// <summary>
        /// The access control list of the device's users
        /// </summary>
        IACL ACL { get; }

        /// <summary>
        /// The network settings of the device
        /// </summary>
        INetworkAdmin NetworkAdmin { get; }

        /// <summary>
        /// The certificates of the device
        /// </summary>
        ICertificateManagement CertificateManagement { get; }

        /// <summary>
        /// The wireless settings of the device
        /// </summary>
        IWireless Wireless { get; }

        /// <summary>
        /// Host based setup into client control mode with the given admin password.
        /// </summary>
        void Setup(SecureString newAdminPassword);

        /// <summary>
        /// Unprovisions the device, fully or partially.
        /// </summary>
        void Unprovision(UnprovisionMode mode);
    }
}
