using System;

namespace Intel.Manageability.Storage.Admin
{
    /// <summary>
    /// Storage usage: total capacity and the bytes allocated to blocks.
    /// </summary>
    public class StorageStatistics
    {
        public uint BytesCapacity { get; internal set; }

        public uint BytesInUse { get; internal set; }
    }
}
