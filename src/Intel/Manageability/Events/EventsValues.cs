using System.Collections.Generic;

namespace Intel.Manageability.Events
{
    /// <summary>
    /// The known filter list that the Filter(string) constructor reads. Each entry holds the ten
    /// filter values of a predefined filter (policy IDs 1 to 17). The value 255 stands for any
    /// device address, source, sensor number, entity and entity instance.
    /// </summary>
    public static class EventsValues
    {
        /// <summary>
        /// Known filters by name
        /// </summary>
        public static readonly Dictionary<string, KnownEvent> EventsList = new Dictionary<string, KnownEvent>
        {
            // Sensor types and offsets as in the IPMI platform event trap format; event type 111
            // (0x6F) is sensor specific, severity 16 is critical and 2 is information.
            { "ChassisIntrusion", new KnownEvent(new Filter(255, 5, 0, 255, 16, 255, 255, 255, 1, 111, true, false, true)) },
            { "WatchdogTimerExpired", new KnownEvent(new Filter(255, 35, 0, 255, 16, 255, 255, 255, 2, 111, true, false, true)) },
            { "SystemFirmwareError", new KnownEvent(new Filter(255, 15, 0, 255, 16, 255, 255, 255, 3, 111, true, false, true)) },
            { "SystemFirmwareProgress", new KnownEvent(new Filter(255, 15, 2, 255, 2, 255, 255, 255, 4, 111, true, false, true)) }
        };
    }

    /// <summary>
    /// One entry of the known filter list
    /// </summary>
    public class KnownEvent
    {
        internal KnownEvent(Filter filterValues)
        {
            FilterValues = filterValues;
        }

        /// <summary>
        /// The filter values of the entry
        /// </summary>
        public Filter FilterValues { get; private set; }
    }
}
