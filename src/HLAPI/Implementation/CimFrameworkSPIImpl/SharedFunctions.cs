using Intel.Manageability.CimFrameworkSPIImpl;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Utils;
using System;
using System.Text;

namespace HLAPI.Implementation.CimFrameworkSPIImpl
{
    /// <summary>
    /// Contains functions that are not utility classes as they need HLAPI for functionality, but are shared by 
    /// the CIM and WSMAN implementation of Alarm Clock and Boot Control. Interface does not work on static members.
    /// </summary>
    internal abstract class SharedFunctions : CimFrameworkBase
    {
        /// <summary>
        /// Encode the ApplicationName to base64, eliminating trailing equals and pad.
        /// </summary>
        /// <param name="applicationName">The ApplicationName.</param>
        /// <returns>The application name encoded in base64.</returns>
        protected static string EncodeName(string applicationName)
        {
            ASCIIEncoding asciiEnc = new ASCIIEncoding();
            // The name is padded with zeros to 16 bytes; a name longer than 16 ASCII bytes
            // overflows this buffer and throws.
            byte[] inputBuffer = new byte[16];
            byte[] buff = asciiEnc.GetBytes(applicationName);
            for (int i = 0; i < buff.Length; i++)
            {
                inputBuffer[i] = buff[i];
            }
            string encName = Convert.ToBase64String(inputBuffer);
            // Sixteen bytes always give 24 Base64 characters ending in "==", so trimming leaves 22
            // characters.
            encName = encName.TrimEnd(new char[]{'='});
            // Padding with 'A' keeps the result at 22 characters; 'A' encodes zero bits, so it
            // matches the zero padding.
            int newLen = 22 - encName.Length;
            for (int i = 1; i <= newLen; i++)
            {
                // add an 'A' character to the new string for each value 
                // in 1..newLen.
                encName += "A";
            }
            if (encName.Length > 22)
            {
                throw new ManageabilityException("Did not successfully convert AplicationName to DeviceID.");
            }
            // The "==" is restored so the identifier ends as standard Base64 of 16 bytes.
            encName += "==";
            return encName;
        }
    }
}
