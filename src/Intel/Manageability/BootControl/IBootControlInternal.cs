namespace Intel.Manageability.BootControl
{
    /// <summary>
    /// Device side of the boot control feature.
    /// </summary>
    internal interface IBootControlInternal
    {
        void SetNextBoot(BootOptionsFlags bootOptions);
    }
}
