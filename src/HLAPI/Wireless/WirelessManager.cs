using System;
using Intel.Manageability.Impl;

namespace HLAPI.Wireless
{
    /// <summary>
    /// Implements IWireless. It holds only the instance it was created for.
    /// </summary>
    internal class WirelessManager : BaseImpl, IWireless, IDisposable
    {
        internal WirelessManager(AMTInstanceManager amtInstanceManager)
            : base(amtInstanceManager)
        {
        }

        public void Dispose()
        {
        }
    }
}
