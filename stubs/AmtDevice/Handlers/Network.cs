// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file checks the network settings written with Put (data: Data/access.xml, Data/core.xml).
// AMT_GeneralSettings, AMT_EthernetPortSettings and the IsCurrent of CIM_ElementSettingData are
// stored as given; IPS_IPv6PortSettings refuses addresses that are not IPv6 and an interface ID
// that is not 16 hexadecimal digits.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace AmtDevice.Handlers
{
    /// <summary>The network settings: the Put of IPS_IPv6PortSettings.</summary>
    [Handlers]
    public static class Network
    {
        public static void Register(Registry r)
        {
            r.OnPut("IPS_IPv6PortSettings", PutIPv6PortSettings);
        }

        private static void PutIPv6PortSettings(Context ctx)
        {
            foreach (string name in new[] { "IPv6Address", "PrimaryDNS", "SecondaryDNS", "DefaultRouter" })
            {
                string address = ctx.Input[name];
                if (address != null && !(IPAddress.TryParse(address, out IPAddress parsed) && parsed.AddressFamily == AddressFamily.InterNetworkV6))
                    throw Fault.InvalidParameter(name);
            }
            string id = ctx.Input["ManualInterfaceID"];
            if (ctx.Input["InterfaceIDType"] == "2" && (id == null || id.Length != 16 || !id.All(Uri.IsHexDigit) || id.All(c => c == '0')))
                throw Fault.InvalidParameter("ManualInterfaceID");
        }
    }
}
