/*
 * Holds the AMT instance that the manageability managers share and, once at construction, derives
 * from it a "major.minor" version string and the bare host of the connection address, which
 * subclasses read through protected properties.
 */
using System;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.Impl
{
    internal class BaseImpl
    {
        //AMT instance
        AMTInstanceManager amtInstance;
        string version;
        //The machine address
        string machineAddress;


        internal BaseImpl(AMTInstanceManager amtInstance)
        {
            this.amtInstance = amtInstance;
            version = amtInstance.MajorVersion.ToString() + "." + amtInstance.MinorVersion.ToString();
            machineAddress = amtInstance.WsManConnection.Address;
            machineAddress = machineAddress.StartsWith("https://") ? machineAddress.Substring(8, machineAddress.Length - 8) : machineAddress.Substring(7, machineAddress.Length - 7);
            machineAddress = machineAddress.Substring(0, machineAddress.LastIndexOf(":"));
    
        }

        protected AMTInstanceManager AMTInstance
        {
            get
            {
                return amtInstance;
            }
        }
        protected string Version
        {
            get
            {
                return version;
            }
        }
        protected string MachineAddress
        {
            get
            {
                return machineAddress;
            }
        }   

    }
}
