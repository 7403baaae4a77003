namespace Intel.Manageability.InternalSPI.Realms
{
    /// <summary>
    /// Marks an internal service layer that a manager works through.
    /// </summary>
    internal interface IRealm
    {
    }

    /// <summary>
    /// Marks the redirection (SOL and IDE-R) service layer.
    /// </summary>
    internal interface IRedirectionRealm : IRealm
    {
    }
}
