/*
 * Converts between SecureString and plain forms (UTF-8 bytes, char arrays, managed strings) and
 * compares two SecureStrings. Each method copies the protected text into an unmanaged Unicode
 * buffer, builds the managed result from it, and zeroes and frees the buffer in a finally block.
 * ConvertByteArrayToSecureString decodes with the shared UTF-8 encoding and then passes the text
 * to ConvertToSecureString, so it takes the byte form that ConvertToByteArray produces.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Common.Utils
{
    internal static class SecureStringExtensions
    {
        /// <summary>
        /// Shared by ConvertToByteArray and ConvertByteArrayToSecureString, so changing it changes
        /// the byte form of every converted password, and bytes written under one encoding would
        /// decode differently under another.
        /// </summary>
        public static readonly Encoding ENCODING = Encoding.UTF8;

        public static byte[] ConvertToByteArray(this SecureString password)
        {
            if (password == null)
            {
                throw new SecureStringConversionException("Cannot convert a null password");
            }
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(password);
                // The buffer holds UTF-16 text and PtrToStringUni reads up to its terminating
                // null; the text is then re-encoded as UTF-8, so "é" becomes two bytes.
                string pwdResult = Marshal.PtrToStringUni(ptr);
                if (pwdResult != null)
                    return ENCODING.GetBytes(pwdResult);
                else
                    return null;
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing it, whether the conversion returned
                // normally or threw.
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        public static SecureString ConvertByteArrayToSecureString(this byte[] arrayToConvert)
        {
            IntPtr ptr = IntPtr.Zero;

            // An empty array is rejected before any unmanaged buffer is allocated; otherwise the
            // decoded text is copied into a BSTR and read back before the read-only SecureString
            // is built.
            if (arrayToConvert.Length == 0)
            {
                throw new ArgumentException("Password is empty");
            }
            ptr = Marshal.StringToBSTR(ENCODING.GetString(arrayToConvert));
            try
            {
                return ConvertToSecureString(Marshal.PtrToStringBSTR(ptr));
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
                GC.Collect();
            }
        }

        public static char[] ConvertToCharArray(this SecureString password)
        {
            // The array is sized from password.Length, and Marshal.Copy copies exactly that many
            // UTF-16 chars, so the unmanaged buffer's terminating null is left out.
            char[] arrayToConvert = new char[password.Length];
            IntPtr unmanagedChars = IntPtr.Zero;
            try
            {
                unmanagedChars = Marshal.SecureStringToCoTaskMemUnicode(password);
                Marshal.Copy(unmanagedChars, arrayToConvert, 0, password.Length);
                return arrayToConvert;
            }
            finally
            {
                // The pointer is still zero only if SecureStringToCoTaskMemUnicode threw, and then
                // there is nothing to free.
                if (unmanagedChars != IntPtr.Zero)
                {
                    Marshal.ZeroFreeCoTaskMemUnicode(unmanagedChars);
                }
            }
        }

        public static string ConvertToString(this SecureString password)
        {
            IntPtr ptr = IntPtr.Zero;

            if (password == null)
            {
                throw new ArgumentNullException("Password is empty");
            }

            // Unlike ConvertToByteArray, this reads through a BSTR and returns the chars as a
            // managed string with no re-encoding.
            ptr = Marshal.SecureStringToBSTR(password);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
        }

        public static SecureString ConvertToSecureString(this string password)
        {
            SecureString securePwd = new SecureString();
            foreach (char c in password)
            {
                securePwd.AppendChar(c);
            }
            // Callers can't append to or change the returned instance; an empty input yields an
            // empty read-only SecureString.
            securePwd.MakeReadOnly();
            return securePwd;
        }

        public static bool ValueEquals(this SecureString password, SecureString value)
        {
            IntPtr valueBSTR = IntPtr.Zero;
            IntPtr passwordBSTR = IntPtr.Zero;

            try
            {
                valueBSTR = Marshal.SecureStringToBSTR(password);
                passwordBSTR = Marshal.SecureStringToBSTR(value);

                // A BSTR stores its length in bytes in the four bytes before the text, so these
                // lengths count bytes, not chars: "abc" gives 6, and the loop below compares all 6
                // bytes.
                int valueLength = Marshal.ReadInt32(valueBSTR, -4);
                int passwordLength = Marshal.ReadInt32(passwordBSTR, -4);

                // If the length of both strings is different then they are not equal
                if (valueLength != passwordLength)
                {
                    return false;
                }

                // It seems that these strings are the same length, now lets test character by character
                for (int i = 0; i < valueLength; i++)
                {
                    byte valueByte = Marshal.ReadByte(valueBSTR, i);
                    byte passwordByte = Marshal.ReadByte(passwordBSTR, i);

                    if (valueByte != passwordByte)
                    {
                        return false;
                    }
                }

                return true;
            }
            finally
            {
                if (valueBSTR != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(valueBSTR);

                if (passwordBSTR != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(passwordBSTR);
            }
        }
    }

    public class SecureStringConversionException : Exception
    {
        public SecureStringConversionException()
        {
        }

        public SecureStringConversionException(string message) : base(message)
        {
        }

        public SecureStringConversionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
