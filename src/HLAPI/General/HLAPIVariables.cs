using System.IO;

namespace HLAPI.General
{
    /// <summary>
    /// Library-wide settings.
    /// </summary>
    public static class HLAPIVariables
    {
        /// <summary>
        /// Folder of the temporary files the redirection writes (dummy images, certificate
        /// files). It ends with a directory separator, and callers append file names to it.
        /// </summary>
        public static string TempFilesDirectory = Path.GetTempPath();
    }
}
