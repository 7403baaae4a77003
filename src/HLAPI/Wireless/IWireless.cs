namespace HLAPI.Wireless
{
    /// <summary>
    /// The wireless settings of Intel AMT. This version offers no operation on them.
    /// </summary>
    public interface IWireless
    {
    }
}
