/*
 * Holds one certificate as base64 text and turns it into its decoded bytes preceded by a
 * three-byte big-endian length.
 */
using Microsoft.Win32;  
using System;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Intel.Manageability.CertificateManagement
{
    /// <summary>
    /// Represent a single certificate
    /// </summary>
    internal class SingleCertificate
    {
        private string _base64data;
        public SingleCertificate(string certData)
        {
            _base64data = certData;
        }

        public byte[] GetBytes()
        {
            byte[] CertBytes = Convert.FromBase64String(_base64data);
            byte[] lengthBytes = BitConverter.GetBytes(CertBytes.Length);
            byte[] b = new byte[CertBytes.Length + 3];

            // On a little-endian machine, reversing and then skipping the high byte leaves a
            // big-endian 24-bit length; for example, 1000 bytes gives the prefix 00 03 E8.
            Array.Reverse(lengthBytes);
            Array.Copy(lengthBytes, 1, b, 0, 3);
            Array.Copy(CertBytes, 0, b, 3, CertBytes.Length);
            return b;
        }
    }
}
