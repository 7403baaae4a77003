namespace Intel.Manageability.BootControl
{
    /// <summary>
    /// The boot control functionality of Intel AMT: boot options for the host's next boot.
    /// </summary>
    public interface IBootControl
    {
        /// <summary>
        /// Sets the boot options that the host uses on its next boot. They take effect at the
        /// next power transition (power up, reset or power cycle).
        /// </summary>
        /// <param name="bootOptions">The options to set; the ones not given are cleared</param>
        void SetNextBoot(BootOptionsFlags bootOptions);
    }
}
