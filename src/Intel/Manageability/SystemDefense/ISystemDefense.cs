namespace Intel.Manageability.SystemDefense
{
    /// <summary>
    /// The System Defense functionality of the Intel vPro platform.
    /// </summary>
    public interface ISystemDefense
    {
        /// <summary>
        /// Gets the policy store.
        /// </summary>
        IPolicyStore PolicyStore { get; }

        /// <summary>
        /// Gets the network interfaces of the machine.
        /// </summary>
        NetworkInterface GetSupportedInterface();

        /// <summary>
        /// Returns the general System Defense capabilities.
        /// </summary>
        GeneralSystemDefenseCapabilities GetGeneralCapabilities();

        /// <summary>
        /// Returns the System Defense capabilities of a network interface.
        /// </summary>
        /// <param name="networkInterface">The network interface.</param>
        NetworkInterfaceSystemDefenseCapabilities GetNetworkInterfaceCapabilities(NetworkInterface networkInterface);
    }
}
