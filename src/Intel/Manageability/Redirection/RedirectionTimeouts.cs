namespace Intel.Manageability.Redirection
{
    /// <summary>
    /// Timeouts of a SOL session, in milliseconds. They are passed to the redirection library as
    /// five 16-bit values in the order of the properties.
    /// </summary>
    public class SOLTimeouts
    {
        /// <summary>Transmit overflow timeout.</summary>
        public ushort TxOverTimeout { get; set; }

        /// <summary>Transmit buffer timeout.</summary>
        public ushort TxBufTimeout { get; set; }

        /// <summary>Heartbeat interval.</summary>
        public ushort HBInterval { get; set; }

        /// <summary>Receive FIFO flush timeout.</summary>
        public ushort FifoRxFlushTimeout { get; set; }

        /// <summary>Receive timeout.</summary>
        public ushort RxTimeout { get; set; }

        /// <summary>
        /// Creates the default timeouts.
        /// </summary>
        public SOLTimeouts()
        {
            TxOverTimeout = 0;
            TxBufTimeout = 100;
            HBInterval = 5000;
            FifoRxFlushTimeout = 100;
            RxTimeout = 10000;
        }
    }

    /// <summary>
    /// Timeouts of an IDE-R session, in milliseconds. They are passed to the redirection library
    /// as three 16-bit values in the order of the properties.
    /// </summary>
    public class IDERTimeouts
    {
        /// <summary>Receive timeout.</summary>
        public ushort RxTimeout { get; set; }

        /// <summary>Transmit timeout.</summary>
        public ushort TxTimeout { get; set; }

        /// <summary>Heartbeat timeout.</summary>
        public ushort HBTimeout { get; set; }

        /// <summary>
        /// Creates the default timeouts.
        /// </summary>
        public IDERTimeouts()
        {
            RxTimeout = 10000;
            TxTimeout = 0;
            HBTimeout = 5000;
        }
    }

    /// <summary>
    /// Statistics of an open IDE-R session, as read from the redirection library.
    /// </summary>
    public class IDERStatistics
    {
        /// <summary>True when the session is in an error state.</summary>
        public bool ErrorState { get; set; }

        /// <summary>True while data is being transferred.</summary>
        public bool DataTransfer { get; set; }

        /// <summary>Number of times the session was reopened.</summary>
        public ushort NumReopen { get; set; }

        /// <summary>Number of errors.</summary>
        public ushort NumError { get; set; }

        /// <summary>Number of resets.</summary>
        public ushort NumReset { get; set; }

        /// <summary>Length of the last command, in bytes.</summary>
        public uint LastCmdLength { get; set; }

        /// <summary>Bytes sent.</summary>
        public uint DataSent { get; set; }

        /// <summary>Bytes received.</summary>
        public uint DataReceived { get; set; }

        /// <summary>Packets sent.</summary>
        public uint PacketsSent { get; set; }

        /// <summary>Packets received.</summary>
        public uint PacketsReceived { get; set; }
    }
}
