namespace Intel.Manageability.Events
{
    /// <summary>
    /// One event log record.
    /// </summary>
    public class Record
    {
        private const int SENSOR_TYPE_LOCATION = 5;
        private const int EVENT_TYPE_LOCATION = 6;
        private const int EVENT_OFFSET_LOCATION = 7;

        /// <summary>
        /// Reads a record from its 21-byte form: TimeStamp (4 bytes), DeviceAddress, SensorType,
        /// EventType, EventOffset, EventSourceType, EventSeverity, SensorNumber, Entity,
        /// EntityInstance (1 byte each), EventData (8 bytes).
        /// </summary>
        internal Record(byte[] data)
        {
            SensorType = new RecordField(data[SENSOR_TYPE_LOCATION]);
            EventType = new RecordField(data[EVENT_TYPE_LOCATION]);
            EventOffset = new RecordField(data[EVENT_OFFSET_LOCATION]);
        }

        /// <summary>
        /// Type of the sensor that raised the event
        /// </summary>
        public RecordField SensorType { get; private set; }

        /// <summary>
        /// Event generator type
        /// </summary>
        public RecordField EventType { get; private set; }

        /// <summary>
        /// Event offset in the sensor
        /// </summary>
        public RecordField EventOffset { get; private set; }
    }

    /// <summary>
    /// One field of an event log record.
    /// </summary>
    public class RecordField
    {
        internal RecordField(byte id)
        {
            Id = id;
        }

        /// <summary>
        /// The numeric value of the field
        /// </summary>
        public byte Id { get; private set; }
    }
}
