using System;

namespace Intel.Manageability
{
    /// <summary>
    /// Public feature flags, tested as a bit set by IAMTInstance.SupportsFeatures.
    /// </summary>
    [Flags]
    public enum Feature
    {
        None = 0,
        Power = 1,
        HardwareAsset = 2,
        Storage = 4,
        Redirection = 8,
    }
}
