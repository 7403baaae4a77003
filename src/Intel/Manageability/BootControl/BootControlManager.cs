using System;
using Intel.Manageability.Impl;

namespace Intel.Manageability.BootControl
{
    /// <summary>
    /// Public entry point for the next boot's options. The constructor makes no device call
    /// and does not throw, because it also runs inside the Remote Platform Erase backend's
    /// constructor.
    /// </summary>
    internal class BootControlManager : BaseImpl, IBootControl, IDisposable
    {
        private IBootControlInternal bootControlInternal;

        internal BootControlManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
            bootControlInternal = new BootControlWSMAN(this.AMTInstance);
        }

        public void SetNextBoot(BootOptionsFlags bootOptions)
        {
            bootControlInternal.SetNextBoot(bootOptions);
        }

        /// <summary>
        /// Holds no resources; nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
