/*
 * Read-only snapshot of a network interface: MAC address, link state and link policies, all set
 * internally.
 */
using System.Collections.Generic;

namespace Intel.Manageability.NetworkAdmin
{
    public struct NetworkInterfaceSettings 
    {
        public string MACAddress { get; internal set; } 

        public bool LinkIsUp { get; internal set; }

        public List<LinkPolicy> LinkPolicy { get; internal set; }
    }
}
