namespace Intel.Manageability.WebStorage
{
    /// <summary>
    /// The web storage feature of Intel AMT. This version offers no operation on it.
    /// </summary>
    public interface IWebStorage
    {
    }
}
