/*
 * Plain holder of KVM redirection settings: two port flags, the opt-in policy flag and its
 * timeout, the visible screen and the TCP session timeout, with no validation on any setter.
 */
using System.Runtime.InteropServices;

namespace Intel.Manageability.KVM
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("948E40B0-5CF0-4f87-9EEE-E40D5104F080")]
    public class KVMCapabilities
    {
        public bool IsDefaultPortEnable { get; set; }

        public bool IsRedirectionPortEnable { get; set; }

        public bool OptInPolicyEnable { get; set; }

        public VisibleScreen VisibleScreen { get; set; }

        public uint TcpSessionTimeout { get; set; }

        public uint OptInPolicyTimeout { get; set; }
    }
}
