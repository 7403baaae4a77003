namespace Intel.Manageability.CimFrameworkSPIImpl
{
    using Intel.Manageability.WSManagement;
    using Intel.Management.Wsman;

    /// <summary>
    /// Provides a common implementation for all Wsman based SPI implementations.
    /// </summary>
    internal class CimFrameworkBase
    {
        /// <summary>
        /// Gets or sets the IWSManClient object
        /// </summary>
        internal IWSManClient Client { get; set; }

        /// <summary>
        /// Gets or sets the IWsmanConnection object
        /// </summary>
        internal IWsmanConnection Connection { get; set; }
    }
}
