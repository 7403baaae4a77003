using System;
using System.Collections.Generic;

namespace Intel.Manageability.StorageFileSystem
{
    /// <summary>
    /// A flat file store kept in the third-party data storage.
    /// </summary>
    public interface IStorageFileSystem
    {
        /// <summary>
        /// Adds a new file or updates the file of the same name.
        /// </summary>
        void CreateOrUpdateFile(StorageFile file);

        /// <summary>
        /// Appends data to an existing file.
        /// </summary>
        void AppendFile(StorageFile file);

        void DeleteFile(string fileName);

        StorageFile GetFile(string fileName);

        List<StorageFile> GetAllFiles();

        void DeleteAllFiles();
    }
}
