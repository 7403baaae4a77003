using System;

namespace Intel.Manageability.BootControl
{
    /// <summary>
    /// Boot options for the host's next boot. Each flag is one boolean of the boot settings.
    /// </summary>
    [Flags]
    public enum BootOptionsFlags
    {
        None = 0,
        /// <summary>
        /// The BIOS resets the configuration data (the firmware unconfigures itself).
        /// </summary>
        ConfigurationDataReset = 1,
        /// <summary>
        /// The BIOS skips the user password on this boot.
        /// </summary>
        UserPasswordBypass = 2,
        /// <summary>
        /// The sleep button is locked during this boot.
        /// </summary>
        LockSleepButton = 4
    }
}
