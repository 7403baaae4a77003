namespace Intel.Manageability.Redirection
{
    /// <summary>
    /// State of a SOL session, as reported by IRedirectionSOL.
    /// </summary>
    public enum SOLState
    {
        /// <summary>The session is open.</summary>
        ConnectionAlive,
        /// <summary>The session was closed by the caller.</summary>
        ConnectionClosed,
        /// <summary>The session ended without the caller closing it.</summary>
        ConnectionDropped,
        /// <summary>The session is open and text was received.</summary>
        DataAvailable
    }

    /// <summary>
    /// State of an IDE-R session, as reported by IRedirectionIDER.
    /// </summary>
    public enum IDERState
    {
        /// <summary>The session is open.</summary>
        ConnectionAlive,
        /// <summary>The session was closed by the caller.</summary>
        ConnectionClosed,
        /// <summary>The session ended without the caller closing it.</summary>
        ConnectionDropped
    }

    /// <summary>
    /// When the IDE-R device state change takes effect. Sent to the redirection library as its
    /// integer value.
    /// </summary>
    public enum RedirectState
    {
        /// <summary>On the next reset of the host.</summary>
        IDER_SET_ONRESET = 0,
        /// <summary>When the host is not using the device.</summary>
        IDER_SET_GRACEFULLY = 1,
        /// <summary>At once.</summary>
        IDER_SET_IMMEDIATELY = 2
    }
}
