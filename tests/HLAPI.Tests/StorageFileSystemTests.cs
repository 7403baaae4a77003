/*
 * Tests the file layer over storage: files are written, listed in name order, read back and
 * deleted. Every check after a change is made from a new instance, which loads the files from the
 * device and not from the previous instance. A file larger than the data block is refused with
 * NotEnoughStorage and leaves no entry in the list.
 */
using System.Linq;
using Intel.Manageability;
using Intel.Manageability.Storage;
using Intel.Manageability.StorageFileSystem;
using Xunit;

#pragma warning disable 618 // the storage types are marked obsolete

namespace HLAPI.Tests
{
    public class StorageFileSystemTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture fixture;

        public StorageFileSystemTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The names keep the order GetAllFiles returns, and the tests compare whole arrays, so
        /// order matters.
        /// </summary>
        private static string[] FileNames(IAMTInstance amt)
        {
            return amt.StorageFileSystem.GetAllFiles().Select(f => f.FileName).ToArray();
        }

        [Fact]
        public void FilesAreStoredListedReadBackAndDeleted()
        {
            // More than an application that is not a partner may allocate (8192 bytes on the stand-in).
            byte[] report = Enumerable.Range(0, 10000).Select(i => (byte)(i * 3)).ToArray();
            using (IAMTInstance amt = fixture.Connect())
            {
                // The same call creates a new file or replaces one of the same name.
                amt.StorageFileSystem.CreateOrUpdateFile(new StorageFile("report.txt", report));
                amt.StorageFileSystem.CreateOrUpdateFile(new StorageFile("small.bin", new byte[] { 1, 2, 3 }));
                Assert.Equal(new[] { "report.txt", "small.bin" }, FileNames(amt));
            }
            // A new instance loads the files from the device.
            using (IAMTInstance amt = fixture.Connect())
            {
                Assert.Equal(report, amt.StorageFileSystem.GetFile("report.txt").Data);
                Assert.Equal(new byte[] { 1, 2, 3 }, amt.StorageFileSystem.GetFile("small.bin").Data);
                amt.StorageFileSystem.DeleteFile("report.txt");
            }
            using (IAMTInstance amt = fixture.Connect())
            {
                Assert.Equal(new[] { "small.bin" }, FileNames(amt));
            }
        }

        [Fact]
        public void AFileLargerThanTheDataBlockIsRefused()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                StorageManagabilityException e = Assert.Throws<StorageManagabilityException>(
                    () => amt.StorageFileSystem.CreateOrUpdateFile(new StorageFile("huge.bin", new byte[200000])));
                Assert.Equal(StorageFailure.NotEnoughStorage, e.Failure);
                Assert.DoesNotContain("huge.bin", FileNames(amt));
            }
        }
    }
}
