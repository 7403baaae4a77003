namespace HLAPI.Wireless
{
    /// <summary>
    /// Encryption methods of the profiles a user may add.
    /// </summary>
    public enum UserEncryptionMethod
    {
        TKIP,
        CCMP,
    }

    /// <summary>
    /// Authentication methods of the profiles a user may add.
    /// </summary>
    public enum UserAuthenticationMethod
    {
        WPA_PSK,
        WPA2_PSK,
    }

    /// <summary>
    /// Encryption methods of the profiles an administrator may add.
    /// </summary>
    public enum AdminEncryptionMethod
    {
        None,
        WEP,
        TKIP,
        CCMP,
    }

    /// <summary>
    /// Authentication methods of the profiles an administrator may add.
    /// </summary>
    public enum AdminAuthenticationMethod
    {
        Open,
        SharedKey,
        WPA_PSK,
        WPA2_PSK,
    }

    /// <summary>
    /// Authentication methods of the 802.1X profiles an administrator may add.
    /// </summary>
    public enum Admin1XAuthenticationMethod
    {
        WPA_IEEE8021X,
        WPA2_IEEE8021X,
    }

    /// <summary>
    /// Port types that 802.1X authentication is supported on.
    /// </summary>
    public enum PortType
    {
        Wired,
        Wireless,
    }

    /// <summary>
    /// EAP protocols of 802.1X authentication.
    /// </summary>
    public enum AuthenticationProtocol
    {
        EAP_TLS,
        EAP_TTLS_MSCHAPv2,
        PEAP_MSCHAPv2,
    }

    /// <summary>
    /// How the server certificate's name is compared with CACertificate.ServerCertificateName.
    /// </summary>
    public enum ServerCertificateNamesComparison
    {
        FullName,
        DomainSuffix,
    }
}
