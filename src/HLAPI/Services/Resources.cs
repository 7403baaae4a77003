using System.IO;
using System.Reflection;

namespace HLAPI.Services
{
    /// <summary>
    /// Data the library ships: the SKU feature table (an embedded XML resource) and the blank
    /// images that stand in for a missing IDE-R drive.
    /// </summary>
    internal static class Resources
    {
        private const string SKU_SUPPORTED_FEATURES_RESOURCE = "HLAPI.Services.SKUSupportedFeatures.xml";

        /// <summary>
        /// The text of the SKU feature table, read by ParseSupportedFeatures.
        /// </summary>
        internal static string SKUSupportedFeatures
        {
            get
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SKU_SUPPORTED_FEATURES_RESOURCE))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// A blank 1.44 MB floppy image.
        /// </summary>
        internal static byte[] FloppyDummyFile
        {
            get { return new byte[1474560]; }
        }

        /// <summary>
        /// A blank CD image of 16 sectors of 2048 bytes.
        /// </summary>
        internal static byte[] CDDummyFile
        {
            get { return new byte[16 * 2048]; }
        }
    }
}
