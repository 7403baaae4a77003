using System;

namespace Intel.Manageability.StorageFileSystem
{
    /// <summary>
    /// A file kept in the storage file system: its name, its data and its offset in the data
    /// block.
    /// </summary>
    public class StorageFile
    {
        public StorageFile()
        {
        }

        public StorageFile(string fileName, byte[] data)
        {
            FileName = fileName;
            Data = data;
        }

        public string FileName { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Offset of the data in the data block.
        /// </summary>
        public int FileOffset { get; set; }

        /// <summary>
        /// Length of Data.
        /// </summary>
        public int FileSize
        {
            get { return Data.Length; }
        }
    }
}
