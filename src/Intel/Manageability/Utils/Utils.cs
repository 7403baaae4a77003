using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using Intel.Manageability.Exceptions;
using System.Text.RegularExpressions;

namespace Intel.Manageability.Utils
{
    /// <summary>
    /// Static helpers for validating host addresses, passwords and versions and for converting
    /// bytes, GUIDs and enums. Instance state is never used, except that
    /// ExtractIpFromConnectionAddress is declared as an instance method.
    /// </summary>
    internal class Utils
    {
        /**
         * At least 7 length
         * At least one character and one number
         * At least one special character
         * No spaces
         */
        private const string PASSWORD_EXPRESSION = @"^(?=(.*[a-z]){1,})(?=(.*[\d]){1,})(?=(.*[\W]){1,})(?!.*\s).{7,30}$";

        /// <summary>
        /// Check if the IP is IP6 format or not
        /// </summary>
        /// <param name="ip">IP to be checked</param>
        /// <returns></returns>
        public static Boolean ValidateIP6(String ip)
        {
            // Uri.CheckHostName returns IPv6 only for a bare address such as "fe80::1". A
            // bracketed or scoped form may be classified differently.
            UriHostNameType type = Uri.CheckHostName(ip);
            return (type == UriHostNameType.IPv6);
        }

        /// <summary>
        /// This function decide if the input host represents local host
        /// </summary>
        /// <param name="host">Input host</param>
        /// <returns>True if the host represent local host, otherwise false</returns>
        static public Boolean IsLocalHost(String host)
        {
            try
            {
                if (host == "127.0.0.1" || host == "::1" || host == "localhost")
                {
                    return true;
                }

                IPAddress addr;

                // A literal address counts as local when it textually equals one of this machine's
                // unicast addresses. The comparison uses the IPAddress.ToString form, so "::01"
                // would not match "::1".
                if (IPAddress.TryParse(host, out addr))
                {
                    foreach (NetworkInterface f in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        foreach (UnicastIPAddressInformation d in f.GetIPProperties().UnicastAddresses)
                        {
                            if (d.Address.ToString() == host)
                            {
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    // For a name, only the first label is compared with the machine name, ignoring
                    // case. For example "pc1.corp.example" matches a machine named "PC1" whatever
                    // the domain is.
                    int dotIndex = host.IndexOf('.');
                    String hosName = dotIndex < 0 ? host : host.Substring(0, dotIndex);
                    if (hosName.ToLower() == Environment.MachineName.ToLower())
                    {
                        return true;
                    }
                }

                return false;

            }
            catch (Exception ex)
            {
                // Every failure, including a null host or an interface query that throws, is
                // reported as a ManageabilityException.
                throw new ManageabilityException("Failed to get host location. Failure reason: " + ex.Message);
            }


        }


        /// <summary>
        /// Validate FQDN
        /// Reference: https://en.wikipedia.org/wiki/Fully_qualified_domain_name
        /// </summary>
        /// <param name="fqdn">Name to be checked</param>
        /// <returns>Indicates if the FQDN is valide or not</returns>
        public static Boolean ValidateFQDN(String fqdn)
        {
            // The loop runs character checks first. The regular expression afterwards enforces the
            // length limits of 254 overall and 63 per label, plus an alphabetic top-level label of
            // at least two letters.
            Boolean dot = false;
            for (int i = 0; i < fqdn.Length; ++i)
            {
                char c = fqdn[i];
                if (c == '.')
                {
                    dot = true;
                    // A dot can't be one of the last two characters
                    if (i >= fqdn.Length - 2) return false;
                }
                else
                {
                    if (!LegalHostnameChar(c)) return false;
                    // Last character can't be a digit
                    if (i == fqdn.Length - 1)
                    {
                        if ((c >= '0' && c <= '9') || c == '.') return false;
                    }
                }
            }

            // A single-label name such as "server" is rejected, because at least one dot is
            // required.
            if (!dot) return false;

            // Ensure that the domain doesn't start with a number
            return System.Text.RegularExpressions.Regex.IsMatch(fqdn, @"(?=^.{1,254}$)(^(?:(?!\d+\.|-)[a-zA-Z0-9_#/\-]{1,63}(?<!-)\.)+(?:[a-zA-Z]{2,})$)");
        }

        /// <summary>
        /// Check if the IP is IP4 format or not
        /// </summary>
        /// <param name="ip">IP to be checked</param>
        /// <returns></returns>
        public static Boolean ValidateIPv4(String ip)
        {
            // A null or empty string returns false here instead of throwing.
            if (String.IsNullOrEmpty(ip)) return false;

            // The unspecified address is rejected even though it parses as valid IPv4.
            if (ip.CompareTo("0.0.0.0") == 0)
                return false;

            UriHostNameType type = Uri.CheckHostName(ip);
            return (type == UriHostNameType.IPv4);
        }


        /// <summary>
        /// Check if the IP is IP6 format or not
        /// </summary>
        /// <param name="ip">IP to be checked</param>
        /// <returns></returns>
        public static Boolean ValidateIPv6(String ip)
        {
            // A null or empty string returns false here instead of throwing.
            if (String.IsNullOrEmpty(ip)) return false;
            UriHostNameType type = Uri.CheckHostName(ip);
            return (type == UriHostNameType.IPv6);
        }


        /// <summary>
        /// Input a string and return if the string corresponds to the password requirements in AMT
        /// The method use regular expression to check the format of the password
        /// A valid password is as follows: At least 7 length, at least one character and one number, at least one special character, no spaces
        /// </summary>
        /// <param name="password">The string to check its format</param>
        /// <returns>True if the string corresponds to the password requirement, otherwise false</returns>
        public static Boolean ValidatePassword(String password)
        {
            // The pattern requires a lowercase letter, a digit and a non-word character, with no
            // whitespace and a length of 7 to 30. An uppercase letter alone does not satisfy the
            // letter rule, and a null password throws.
            return Regex.IsMatch(password, PASSWORD_EXPRESSION);

        }

        public static IPAddress GetNetworkForIP(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            // An IPv4 address is 4 bytes and an IPv6 address is 16. Mixing the two families cannot
            // be masked byte by byte.
            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                throw new ManageabilityException("The IP length and subnet mask length must be much.");

            byte[] broadcastAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < ipAdressBytes.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// Both addresses share the one mask. A family mismatch is reported as "not same subnet"
        /// instead of an exception.
        /// </summary>
        public static Boolean CheckIfSameSubnet(IPAddress address2, IPAddress address1, IPAddress subnetMask)
        {
            IPAddress network1;
            IPAddress network2;
            try
            {
                network1 = GetNetworkForIP(address2, subnetMask);
                network2 = GetNetworkForIP(address1, subnetMask);
            }
            catch (Exception)
            {
                return false;
            }
            return network1.Equals(network2);

        }

        public String ExtractIpFromConnectionAddress(String address)
        {
            String ip = "";
            // An address with neither prefix leaves ip empty, so the method returns "".
            if (address.StartsWith("https"))
            {
                // Remove https from the address
                ip = address.Substring(8, address.Length - 8);
            }
            else if (address.StartsWith("http"))
            {
                // Remove http from the address
                ip = address.Substring(7, address.Length - 7);
            }

            // The text after the last colon is removed. An unbracketed IPv6 address with no port
            // would lose its last group here.
            if (ip.Contains(":"))
            {
                int lastIndexOfColon = ip.LastIndexOf(":");
                ip = ip.Substring(0, lastIndexOfColon);
            }


            if (ip.Contains("["))
            {
                // This assumes the brackets are the first and last characters left once the port
                // has been removed.
                ip = ip.Substring(1, ip.Length - 2);
            }
            return ip;
        }

        /// <summary>
        /// Compare two versions and return the comparison result.
        /// </summary>
        /// <param name="amtversion">First version</param>
        /// <param name="version">Second version</param>
        /// <returns></returns>
        public static Int32 CompareVersions(String amtversion, String version)
        {
            // System.Version needs two to four numeric parts, such as "6.2". Any parse failure
            // becomes a ManageabilityException.
            try
            {
                Version amt = new Version(amtversion);
                Version ver = new Version(version);
                // The result is negative, zero or positive. "6.10" is greater than "6.2" because
                // the parts are compared as numbers.
                return amt.CompareTo(ver);
            }
            catch (Exception)
            {
                throw new ManageabilityException("Failed to compare versions. Check if the versions are in a correct format.");
            }
        }


        /// <summary>
        /// Convert string to a byte array
        /// </summary>
        /// <param name="s">The string to convert</param>
        /// <returns>A byte array</returns>
        public static byte[] ConvertStringToByteArray(String s)
        {
            // Each UTF-16 char becomes one byte. Convert.ToByte throws OverflowException for any
            // char above U+00FF.
            char[] chars = s.ToCharArray();
            byte[] bytes = new byte[chars.Length];
            for (int i = 0; i < chars.Length; i++)
            {
                bytes[i] = Convert.ToByte(chars[i]);
            }
            return bytes;
        }

        /// <summary>
        /// Convert byte array to string
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static String ConvertByteArrayToString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();

            int i = 0;
            for (i = 0; i < bytes.Length; )
            {
                sb.Append(bytes[i].ToString("X").Length == 1 ? "0" + bytes[i++].ToString("X") : bytes[i++].ToString("X"));
            }

            return sb.ToString();

        }

        /// <summary>
        /// Compare two byte array
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <returns></returns>
        public static Boolean ByteArrayCompare(byte[] a1, byte[] a2)
        {
            // Two nulls compare equal, and one null against a non-null compares unequal. Otherwise
            // the arrays are compared element by element.
            if (a1 == null && a2 == null)
                return true;
            if (a1 == null && a2 != null || a1 != null && a2 == null)
                return false;
            if (a1.Length != a2.Length)
                return false;
            for (var i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Convert GUID string to byte array
        /// </summary>
        /// <param name="guidString">A GUID string</param>
        /// <returns>A byte array</returns>
        public static byte[] ConvertGuidStringToByteArray(String guidString)
        {
            // Hex pairs are read in text order, without the byte swapping of Guid.ToByteArray. An
            // odd trailing digit is dropped.
            String desc = guidString.Replace("-", "");
            byte[] arrBytes = new byte[desc.Length / 2];
            for (int i = 0; i < arrBytes.Length; i++)
            {
                // The TryParse result is ignored, so a pair that is not valid hex leaves a zero
                // byte.
                byte.TryParse(desc.Substring(i * 2, 2),
                          System.Globalization.NumberStyles.AllowHexSpecifier,
                          null, out arrBytes[i]);
            }
            return arrBytes;
        }

        /// <summary>
        /// The function converts the passed string to an enumeration value of the specified type.
        /// </summary>
        /// <param name="value">The string value which represent the expected enumeration</param>
        /// <param name="enumType">The enumeration to convert to</param>
        /// <returns>An enumeration value that corresponds to the input string. Type: enumType."</returns>
        public static Object ConvertStringToEnumValue(String value, Type enumType)
        {
            // Matching is against each member's Description text when it has one, otherwise its
            // name, and is case-sensitive. The first declared match wins.
            foreach (var v in Enum.GetNames(enumType))
            {
                if (ConvertEnumValueToString((Enum)Enum.Parse(enumType, v)).Equals(value))
                {
                    return Enum.Parse(enumType, v);
                }
            }

            throw new ManageabilityException("Failed to convert the value to " + enumType.Name);
        }

        /// <summary>
        /// Convert the emum value to string. The function extract the description from the enum's description attribute (in case he have one) or conversion ToString
        /// </summary>
        /// <param name="value">Enum value</param>
        /// <returns>return the converted value</returns>
        public static string ConvertEnumValueToString(Enum value)
        {
            // This expects a single named member. A combined flags value or an undefined number
            // yields no field and throws.
            var attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes.Length > 0)
            {
                return attributes[0].Description;
            }

            return value.ToString();
        }


        /// <summary>
        /// Extract the IP address from the connection address represented by a string
        /// The connection can represent in several ways:
        /// fqdn                                    :port
        /// https://[fd11:11::2]:port/wsman
        /// https://[192.168.1.210]:port/wsman
        /// </summary>
        /// <param name="connectionAddress"></param>
        /// <returns></returns>
        public static String ExtractAddressFromWsmanConnection(String connectionAddress)
        {
            String addr = (connectionAddress.StartsWith("https://")) ? connectionAddress.Substring(8, connectionAddress.Length - 8) : connectionAddress.Substring(7, connectionAddress.Length - 7);
            // Everything after the last colon is dropped. An address with no colon makes Substring
            // throw.
            return addr.Substring(0, addr.LastIndexOf(':'));
        }

        /// <summary>
        /// Check if the given character is legal for a URL
        /// </summary>
        /// <param name="c">character</param>
        /// <returns>if the character support URL standard </returns>
        private static Boolean LegalHostnameChar(char c)
        {
            // Note about allowed chars in DNS names (from http://en.wikipedia.org/wiki/Hostname)
            // Characters
            // There are a number of text encoding specifications that determine which Unicode characters are accepted in domain names.
            // (snip) Except for existing provisions for the transition using ACE, only the letters a–z, digits 0–9, and hyphens are used today. Hostname labels must start and end with alphanumeric characters. 
            // The related DNS character set, per RFC4343, is case-insensitive.

            if (c >= 'a' && c <= 'z') return true;
            // Besides letters, digits and '-', the characters '_', '/' and '#' are also accepted
            // as host name characters.
            if (c >= 'A' && c <= 'Z') return true;
            if (c >= '0' && c <= '9') return true;
            switch (c)
            {
                case '-':
                case '_':
                case '/':
                case '#':
                    return true;
            }

            return false;
        }

    }
}
