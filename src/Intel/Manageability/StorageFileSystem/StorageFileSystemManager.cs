/*
 * Keeps a small file system in memory and persists it to Intel AMT partner storage as two blocks:
 * an index block of fixed 70-byte records and a data block that holds the file contents packed
 * back to back. The constructor either creates the enterprise, the two partner applications and
 * their blocks on first use, or rebuilds the in-memory list from the stored index and data. Every
 * public mutator edits the shared fileStore list first and then calls WriteData, which rewrites
 * both blocks in full from that list. Names are matched without regard to case, by comparing their
 * ToUpper forms.
 */
using Intel.Manageability.ErrorCodes;
using Intel.Manageability.Impl;
using Intel.Manageability.Storage;
using Intel.Manageability.Storage.Admin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Intel.Manageability.StorageFileSystem
{
    /// <summary>
    /// Manager class for storage file system.
    /// </summary>
    [Obsolete("StorageFileSystemManager class has been deprecated.")]
    internal class StorageFileSystemManager : IStorageFileSystem
    {
        /// <summary>
        /// Supplies the version string used as the machine origin in errors, plus the Storage and
        /// StorageAdmin objects used for every read and write.
        /// </summary>
        private AMTInstanceManager amt;
        /// <summary>
        /// These names and the two GUIDs below must be identical in InitStorage, InitFileList and
        /// WriteData, because each of them registers the same applications again to reach the same
        /// blocks.
        /// </summary>
        private const string HLAPIEnterprise = "INTEL_HLAPI_STORAGE_ENTERPRISE";
        private const string HLAPIVendor = "INTEL_HLAPI";
        private const string dataApplication = "AMT_HLAPI_STORAGE_DATA";
        private const string indexApplication = "AMT_HLAPI_STORAGE_INDEX";
        private const string dataBlock = "HLAPI_STORAGE_DATA";
        private const string indexBlock = "HLAPI_STORAGE_INDEX";
        /// <summary>
        /// The index size used throughout is MAX_STORAGE / 24, which is 196608 / 24 = 8192 bytes.
        /// </summary>
        private const int MAX_STORAGE = 196608;
        private static readonly Guid dataGuid = new Guid("FF66EE99-94E0-4294-AFB7-9F928202664D");
        private static readonly Guid indexGuid = new Guid("E3E9F67B-23C6-4735-B3B8-0551BB823F70");
        /// <summary>
        /// In-memory mirror of the stored files, in the order their data is packed in the data
        /// block; WriteData also locks on this list.
        /// </summary>
        private List<StorageFile> fileStore = new List<StorageFile>();

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageFileSystemManager"/> class.
        /// </summary>
        /// <param name="amtInstanceManager">The AMT instance manager.</param>
        public StorageFileSystemManager(AMTInstanceManager amtInstanceManager)
        {
            // Assigned before InitStorage runs, because InitStorage returns without doing anything
            // when amt is null.
            this.amt = amtInstanceManager;

            try
            {
                this.InitStorage();
            }
            catch (StorageManagabilityException exp)
            {
                // Only a NotEnoughStorage failure is wrapped again, with a tip to free space; the
                // inner exception passed on is that of the original failure.
                if (exp.Failure == StorageFailure.NotEnoughStorage)
                {
                    throw new StorageManagabilityException("Failed to initialize the storage as a file system.",
                                      "InitStorage", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                      exp.Failure, "Please free space in the storage.", exp.InnerException);
                }

                // A bare throw keeps the original stack trace for every other storage failure.
                throw;
            }
        }

        /// <summary>
        /// Adds a new file or updates the existing file if a file with the same name already exists.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <exception cref="Intel.Manageability.Storage.StorageManagabilityException">Failed to create a new file or update the requested file.</exception>
        public void CreateOrUpdateFile(StorageFile file)
        {
            // Records whether the write below updated an existing entry or added a new one, which
            // decides how a failed write is rolled back.
            bool fileNameExists = false;

            // A null file, null Data or an empty name goes straight to the InvalidParameter
            // exception in the else branch, and the store is left untouched.
            if (file != null && file.Data != null && !string.IsNullOrEmpty(file.FileName))
            {
                foreach (StorageFile f in this.fileStore)
                {
                    // The first entry whose name matches without regard to case is updated; its
                    // name keeps the casing it was first stored with.
                    if (f.FileName.ToUpper() == file.FileName.ToUpper())
                    {
                        fileNameExists = true;
                        // Existing entries get a copy of the bytes, so later changes to the
                        // caller's array do not reach the store.
                        f.Data = new byte[file.Data.Length];
                        Array.Copy(file.Data, f.Data, file.Data.Length);
                        break;
                    }
                }

                if (fileNameExists == false)
                {
                    // 117 is the number of 70-byte records that fit in the 8192-byte index: after
                    // 117 records WriteData is at offset 8190, and 8190 + 70 is more than 8192.
                    if (this.fileStore.Count == 117)
                    {
                        throw new StorageManagabilityException("Failed to add the new file to the storage.",
                                        "CreateOrUpdateFile", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                        StorageFailure.MaxFilesLimitReached, string.Empty);
                    }
                    else
                    {
                        // A new file is appended by reference; after a successful WriteData, that
                        // slot holds a new StorageFile built by WriteData.
                        this.fileStore.Add(file);
                    }
                }

                try
                {
                    // The whole store is rewritten, not just the changed file. If the write fails,
                    // an update stays in the in-memory list, but a newly added file is removed.
                    this.WriteData();
                }
                catch (StorageManagabilityException storageExp)
                {
                    if (fileNameExists == false)
                    {
                        // The new file was appended last, so removing the last element undoes only
                        // that addition.
                        this.fileStore.RemoveAt(this.fileStore.Count - 1);
                    }

                    // PT_STATUS_NOT_ENOUGH_STORAGE from the write is reported to callers as NotEnoughStorage.
                    if (storageExp.PT_STATUS == (uint)PT_STATUS.PT_STATUS_NOT_ENOUGH_STORAGE)
                    {
                        throw new StorageManagabilityException("Failed to create or update file to the storage.",
                                        "CreateOrUpdateFile", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                        StorageFailure.NotEnoughStorage, "Please delete files from the storage to be able to add others.",
                                        storageExp);
                    }

                    // Any other write failure is wrapped again with its original failure, tip and
                    // machine origin.
                    throw new StorageManagabilityException("Failed to create or update the requested file.",
                                    "CreateOrUpdateFile", storageExp.MachineOrigin, storageExp.Failure, storageExp.Tip, storageExp);
                }
            }
            else
            {
                // Reached when the file, its data or its name is missing.
                throw new StorageManagabilityException("Failed to create a new file. The inserted file is invalid.",
                                "CreateOrUpdateFile", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                StorageFailure.InvalidParameter, string.Empty);
            }
        }

        /// <summary>
        /// Appends the file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <exception cref="Intel.Manageability.Storage.StorageManagabilityException">
        /// Failed to append the requested file.
        /// </exception>
        public void AppendFile(StorageFile file)
        {
            // Stays false when no stored name matches, which leads to the FileDoesNotExist
            // exception after the loop.
            bool fileNameExists = false;
            byte[] originalData;

            // Unlike CreateOrUpdateFile, the name is not checked for emptiness here.
            if (file != null && file.Data != null)
            {
                foreach (StorageFile f in this.fileStore)
                {
                    if (f.FileName.ToUpper() == file.FileName.ToUpper())
                    {
                        fileNameExists = true;
                        // The old array is kept so that its bytes can be copied into the front of
                        // the new, larger one.
                        originalData = f.Data;
                        // The new array holds the old bytes followed by the appended bytes; for
                        // example 10 stored bytes plus 5 new bytes give a 15-byte array, with the
                        // new bytes starting at index 10.
                        f.Data = new byte[originalData.Length + file.Data.Length];
                        Array.Copy(originalData, f.Data, originalData.Length);
                        Array.Copy(file.Data, 0, f.Data, originalData.Length, file.Data.Length);

                        try
                        {
                            // The entry already holds the combined data at this point, so
                            // WriteData packs the grown file and shifts the data offsets of every
                            // later file.
                            this.WriteData();
                        }
                        catch (StorageManagabilityException storageExp)
                        {
                            // A status of PT_STATUS_NOT_ENOUGH_STORAGE from the write becomes a
                            // NotEnoughStorage failure with a tip to delete files.
                            if (storageExp.PT_STATUS == (uint)PT_STATUS.PT_STATUS_NOT_ENOUGH_STORAGE)
                            {
                                throw new StorageManagabilityException("Failed to append the requested file to the storage.", 
                                                "AppendFile", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(), 
                                                StorageFailure.NotEnoughStorage, "Please delete files from the storage to be able to add others.",
                                                storageExp);
                            }
                            else
                            {
                                throw new StorageManagabilityException("Failed to append the requested file.", 
                                                "AppendFile", storageExp.MachineOrigin, storageExp.Failure, storageExp.Tip, storageExp);
                            }
                        }

                        // The loop stops after the first match, so only one entry is appended to.
                        break;
                    }
                }

                if (fileNameExists == false)
                {
                    // Reached when no stored name matches the file's name.
                    throw new StorageManagabilityException("Failed to append the requested file. The file does not exist in the storage.",
                                           "AppendFile", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                           StorageFailure.FileDoesNotExist, string.Empty);
                }
            }
            else
            {
                // Reached when the file or its data is null; nothing is changed.
                throw new StorageManagabilityException("Failded to append the requester file. Wrong data was inserted.",
                                        "AppendFile", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                        StorageFailure.InvalidParameter, string.Empty);
            }
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <exception cref="Intel.Manageability.Storage.StorageManagabilityException">
        /// Failed to delete the requested file. The file does not exist in the storage.
        /// </exception>
        public void DeleteFile(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                // RemoveAll drops every entry whose name matches without regard to case, so
                // duplicates that differ only in case are all removed at once.
                int deleteCount = fileStore.RemoveAll(e => e.FileName.ToUpper() == fileName.ToUpper());
                // No match means nothing is written, and the caller gets FileDoesNotExist.
                if (deleteCount == 0)
                {
                    throw new StorageManagabilityException("Failed to delete the requested file. The file does not exist in the storage.",
                                        "DeleteFile", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                        StorageFailure.FileDoesNotExist, string.Empty);
                }

                // The store is rewritten without the removed files; their old index records are
                // cleared because WriteData starts from a zero-filled index buffer.
                this.WriteData();
            }
            else
            {
                throw new StorageManagabilityException("Failed to delete the requested file. Invalid file name.",
                                        "DeleteFile", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                        StorageFailure.InvalidFileName, string.Empty);
            }
        }

        /// <summary>
        /// Gets the file.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns>The file</returns>
        /// <exception cref="Intel.Manageability.Storage.StorageManagabilityException">
        /// Failed to get the requested file. Invalid file name.
        /// or
        /// Failed to get the requested file. The file does not exist in the storage.
        /// </exception>
        public StorageFile GetFile(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                // Returns the stored object itself, so changes to its Data alter the in-memory
                // list and are written only by a later WriteData call.
                foreach (StorageFile f in this.fileStore)
                {
                    if (f.FileName.ToUpper() == fileName.ToUpper())
                    {
                        return f;
                    }
                }
            }
            else
            {
                throw new StorageManagabilityException("Failed to get the requested file. Invalid file name.", "GetFile",
                                        amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(), StorageFailure.InvalidFileName, string.Empty);
            }

            // Reached when the name is not empty but matches no stored file.
            throw new StorageManagabilityException("Failed to get the requested file. The file does not exist in the storage.",
                                    "GetFile", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                    StorageFailure.FileDoesNotExist, string.Empty);
        }

        /// <summary>
        /// Get list of all the file in the storage.
        /// </summary>
        /// <returns></returns>
        public List<StorageFile> GetAllFiles()
        {
            // Returns the live list and not a copy, so callers that add to or remove from it
            // bypass the 117-file limit and the write step.
            return this.fileStore;
        }

        /// <summary>
        /// Deletes all files.
        /// </summary>
        /// <exception cref="Intel.Manageability.Storage.StorageManagabilityException">Failed to delete all the files from the storage.</exception>
        public void DeleteAllFiles()
        {
            // The names are copied first because DeleteFile removes entries from fileStore, and
            // deleting while enumerating that list would throw.
            List<string> fileList = new List<string>();

            foreach (StorageFile f in this.fileStore)
            {
                fileList.Add(f.FileName);
            }

            try
            {
                // Each DeleteFile call rewrites the whole store, so deleting n files performs n
                // full writes; a failure stops the loop and leaves the earlier deletions in place.
                foreach (string fileName in fileList)
                {
                    this.DeleteFile(fileName);
                }
            }
            catch (StorageManagabilityException exp)
            {
                // The exception is raised again under the DeleteAllFiles operation name, with the
                // same message, origin, failure and tip.
                throw new StorageManagabilityException(exp.Message, "DeleteAllFiles", exp.MachineOrigin, exp.Failure, exp.Tip);
            }
        }

        /// <summary>
        /// Inits the file list.
        /// </summary>
        /// <exception cref="Intel.Manageability.Storage.StorageManagabilityException">Failed to load file list from the storage.</exception>
        private void InitFileList()
        {
            string errorMsg = string.Empty;
            // The list is cleared first, so a reload never leaves entries from an earlier state.
            this.fileStore.Clear();

            try
            {
                // File data
                IStorageApplication dataApp = amt.Storage.RegisterApplication(HLAPIEnterprise, HLAPIVendor, dataApplication, StorageFileSystemManager.dataGuid);
                // Exactly one block is expected per application; any other count sets errorMsg,
                // but loading continues so that both applications are still unregistered.
                IBlock[] blocks = dataApp.GetBlocks();
                // Stays empty when the data block is missing, and then any index record with a
                // nonzero length makes Array.Copy throw.
                byte[] data = new byte[0];
                if (blocks.Length == 1)
                {
                    int bytesRead = 0;
                    // The whole data block is read at once, and files are then sliced out of it in
                    // index order.
                    data = blocks[0].ReadFromBlock(0, (uint)blocks[0].Size, out bytesRead);
                }
                else 
                {
                    errorMsg = "Failed to get data block.";
                }

                // Index
                IStorageApplication indexApp = amt.Storage.RegisterApplication(HLAPIEnterprise, HLAPIVendor, indexApplication, StorageFileSystemManager.indexGuid);
                IBlock[] blocks2 = indexApp.GetBlocks();
                if (blocks2.Length == 1)
                {
                    int bytesRead = 0;
                    // Data is consumed in sequence from this running offset and not from the
                    // offset stored at bytes 36 to 39 of the record, which matches how WriteData
                    // packs files contiguously.
                    int offsetData = 0;
                    byte[] index = blocks2[0].ReadFromBlock(0, (uint)blocks2[0].Size, out bytesRead);
                    // With an 8192-byte index, the condition admits record starts 0, 70, ... 8120,
                    // which is 117 records, the same count WriteData can write.
                    for (int indexOffset = 0; indexOffset + 70 < index.Length; indexOffset = indexOffset + 70)
                    {
                        // A first byte of 0x01 marks a used record; the zero-filled records left
                        // by WriteData are skipped.
                        if (index[indexOffset] == 0x01)
                        {
                            StorageFile tempFile = new StorageFile();
                            // Bytes 1 to 31 hold the ASCII name, with the padding zeros removed;
                            // bytes 32 to 35 hold the length as an int32 and bytes 36 to 39 the
                            // data offset.
                            tempFile.FileName = Encoding.ASCII.GetString(index, indexOffset + 1, 31).TrimEnd(new char[] { '\0' });
                            int fileLength = BitConverter.ToInt32(index, indexOffset + 32);
                            tempFile.FileOffset = BitConverter.ToInt32(index, indexOffset + 36);
                            tempFile.Data = new byte[fileLength];
                            Array.Copy(data, offsetData, tempFile.Data, 0, tempFile.Data.Length);
                            // The running offset moves on even for a record whose name turns out
                            // to be empty, so later files still line up with their data.
                            offsetData = offsetData + tempFile.Data.Length;
                            if (!string.IsNullOrEmpty(tempFile.FileName))
                            {
                                this.fileStore.Add(tempFile);
                            }
                        }
                    }
                }
                else 
                {
                    errorMsg = "Failed to get index block.";
                }

                // Both applications are unregistered only when no exception occurs before this
                // point.
                indexApp.Unregister();
                dataApp.Unregister();
            }
            catch (StorageManagabilityException exp)
            {
                throw new StorageManagabilityException("Failed to load file list from the storage.", "InitFileList", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                        exp.Failure, exp.Tip, exp);
            }

            // A missing block is reported only after both applications have been unregistered, as
            // a GeneralError.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new StorageManagabilityException(errorMsg, "InitFileList", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(),
                                          StorageFailure.GeneralError, string.Empty);
            }
        }

        /// <summary>
        /// Inits the storage.
        /// </summary>
        private void InitStorage()
        {
            // With a null amt, neither storage setup nor loading happens, and fileStore stays
            // empty.
            if (amt != null)
            {
                // check if storage enterprise already exists
                if (amt.StorageAdmin.Enterprises == null || !amt.StorageAdmin.Enterprises.Contains(HLAPIEnterprise))
                {
                    bool isAdded, isAppAdded;
                    StorageStatistics statistics = amt.StorageAdmin.Statistics;
                    // At least 8200 free bytes are required before anything is created, which is a
                    // little more than the 8192-byte index needs.
                    if (statistics.BytesCapacity - statistics.BytesInUse < 8200)
                    {
                        throw new StorageManagabilityException("Failed to initialize the storage file system.", "InitStorage",
                                        amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(), StorageFailure.NotEnoughStorage,
                                        "Please allocate more storage for partner applications.");
                    }

                    amt.StorageAdmin.AddEnterprise(HLAPIEnterprise, out isAdded);
                    // The index application gets 8192 bytes.
                    amt.StorageAdmin.AddPartnerApplication(HLAPIVendor, indexApplication, (StorageFileSystemManager.MAX_STORAGE / 24) * 1, out isAppAdded);
                    // The data application gets what is left; for example, with 0 bytes in use it
                    // gets 196608 - 0 - 8192 = 188416 bytes.
                    amt.StorageAdmin.AddPartnerApplication(HLAPIVendor, dataApplication,
                        StorageFileSystemManager.MAX_STORAGE - statistics.BytesInUse - (StorageFileSystemManager.MAX_STORAGE / 24) * 1, out isAppAdded);

                    IStorageApplication indexApp = amt.Storage.RegisterApplication(HLAPIEnterprise, HLAPIVendor, indexApplication, StorageFileSystemManager.indexGuid);
                    // The index block is created at exactly 8192 bytes, the size WriteData always
                    // writes and InitFileList reads.
                    indexApp.CreateBlock(indexBlock, (uint)(StorageFileSystemManager.MAX_STORAGE / 24) * 1, false);
                    indexApp.Unregister();

                    IStorageApplication dataApp = amt.Storage.RegisterApplication(HLAPIEnterprise, HLAPIVendor, dataApplication, StorageFileSystemManager.dataGuid);
                    // The data block takes all the space the data application has left, and
                    // WriteData uses its size as the upper bound for the total of all file data.
                    dataApp.CreateBlock(dataBlock, dataApp.BytesAvailable, false);
                    dataApp.Unregister();
                }
                else 
                {
                    // initialize the file list from storage
                    this.InitFileList();
                }
            }
        }

        /// <summary>
        /// Writes the data.
        /// </summary>
        /// <exception cref="Intel.Manageability.Storage.StorageManagabilityException">Failed to write the storage data to the storage.</exception>
        private void WriteData()
        {
            // Locking on the list serializes concurrent WriteData calls on this instance.
            lock (fileStore)
            {
                byte[] data = new byte[0];

                int dataOffset = 0;

                // File data
                IStorageApplication dataApp = amt.Storage.RegisterApplication(HLAPIEnterprise, HLAPIVendor, dataApplication, StorageFileSystemManager.dataGuid);
                IBlock[] blocks = dataApp.GetBlocks();

                if (blocks.Length == 1)
                {
                    // The buffer starts as all zeros at the full block size, so space not used by
                    // any file is written back as zeros.
                    data = new byte[blocks[0].Size];
                }
                else 
                {
                    throw new StorageManagabilityException("Failed to get data block size.", "WriteData",
                                       amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(), StorageFailure.GeneralError, string.Empty);
                }

                // Index
                byte[] index = new byte[(StorageFileSystemManager.MAX_STORAGE / 24) * 1];
                int indexOffset = 0;

                for (int i = 0; i < fileStore.Count; i++)
                {
                    // Add index info
                    index[indexOffset] = 0x01;
                    byte[] nameOnly = Encoding.ASCII.GetBytes(fileStore[i].FileName);
                    // Names longer than 31 ASCII bytes are truncated in the index, so after a
                    // reload they come back shortened.
                    Array.Copy(nameOnly, 0, index, indexOffset + 1, nameOnly.Length > 31 ? 31 : nameOnly.Length);
                    Array.Copy(BitConverter.GetBytes(fileStore[i].FileSize), 0, index, indexOffset + 32, 4);
                    Array.Copy(BitConverter.GetBytes(dataOffset), 0, index, indexOffset + 36, 4);

                    // Add file data
                    if (fileStore[i].Data.Length + dataOffset > data.Length)
                    {
                        throw new StorageManagabilityException("Failed to write the new data to the storage. Files occupy the max limit of space in the storage.",
                                     "WriteData", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(), StorageFailure.NotEnoughStorage, string.Empty);
                    }

                    Array.Copy(fileStore[i].Data, 0, data, dataOffset, fileStore[i].Data.Length);
                    // Each entry is replaced by a new StorageFile carrying its new offset; for
                    // example, files of 100 and 50 bytes get offsets 0 and 100.
                    StorageFile f = new StorageFile(fileStore[i].FileName, fileStore[i].Data);
                    f.FileOffset = dataOffset;
                    this.fileStore[i] = f;
                    dataOffset = dataOffset + fileStore[i].Data.Length;
                    indexOffset = indexOffset + 70;
                    // Stops after 117 records, the most that fit in the 8192-byte index; any
                    // further files in the list are not written.
                    if (indexOffset + 70 > (StorageFileSystemManager.MAX_STORAGE / 24) * 1)
                    {
                        break;
                    }
                }

                // File index
                IStorageApplication indexApp = amt.Storage.RegisterApplication(HLAPIEnterprise, HLAPIVendor, indexApplication, StorageFileSystemManager.indexGuid);
                IBlock[] blocks2 = indexApp.GetBlocks();
                if (blocks2.Length == 1)
                {
                    // The index is written before the data block, and always at the full 8192
                    // bytes.
                    blocks2[0].WriteToBlock(0, (uint)(StorageFileSystemManager.MAX_STORAGE / 24) * 1, index);
                    indexApp.Unregister();
                }
                else 
                {
                    throw new StorageManagabilityException("Failed to get index block size.", "WriteData", amt.MajorVersion.ToString() + "." + amt.MinorVersion.ToString(), StorageFailure.GeneralError, string.Empty);
                }

                // The whole data block is rewritten, including the zero padding after the last
                // file.
                blocks[0].WriteToBlock(0, (uint)blocks[0].Size, data);
                dataApp.Unregister();
            }
        }
    }
}
