namespace HLAPI.Interface
{
    /// <summary>
    /// How Config.Unprovision unprovisions the device.
    /// </summary>
    public enum UnprovisionMode
    {
        /// <summary>The device's full unprovisioning.</summary>
        Full,
        /// <summary>The device's partial unprovisioning.</summary>
        Partial,
    }
}
