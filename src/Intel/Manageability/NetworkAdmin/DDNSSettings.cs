/*
 * Mutable value type for dynamic DNS settings whose setters validate input and throw
 * ManageabilityIllegalInputException, so values passed through the constructor are checked too.
 */
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.NetworkAdmin
{
    /*DDNS Settings*/
    public struct DDNSSettings
    {
        private bool ddnsUpdateEnabled;

        public bool DDNSUpdateEnabled
        {
            get { return ddnsUpdateEnabled; }
            set { ddnsUpdateEnabled = value; }
        }

        private int ddnSTTL;

        public int DDNSTTL
        {
            get { return ddnSTTL; }
            set
            {
                // Rejects negative values, so the accepted range is 0 to int.MaxValue; -1 throws.
                if (value > int.MaxValue || value < 0)
                {
                    throw new ManageabilityIllegalInputException("The valid value for DDNSTTL is between 0 - 2147483647.");
                }
                ddnSTTL = value;
            }
        }
        private uint ddnsPeriodicUpdateInterval;

        public uint DDNSPeriodicUpdateInterval
        {
            get { return ddnsPeriodicUpdateInterval; }
            set
            {
                // Zero and any value from 20 up are accepted; 5 throws, while 0 and 20 are stored.
                if (value < 20 && value != 0)
                {
                    throw new ManageabilityIllegalInputException("The minimum valid value is 20 minutes, 0 means never send an update.");
                }
                ddnsPeriodicUpdateInterval = value;
            }
        }

        /// <summary>
        /// this() zeroes every field first, which C# requires before a struct constructor may call
        /// property setters.
        /// </summary>
        public DDNSSettings(bool ddnsUpdateEnabled, int ddnsTTL, uint ddnsPeriodicUpdateInterval)
            : this()
        {
            DDNSUpdateEnabled = ddnsUpdateEnabled;
            DDNSTTL = ddnsTTL;
            DDNSPeriodicUpdateInterval = ddnsPeriodicUpdateInterval;
        }
    }
}
