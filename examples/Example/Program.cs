/*
 * Parses four arguments into a Digest connection with a TCP forwarder to the same host. It then
 * opens a device instance, prints its firmware version, FQDN and feature list, and disposes it.
 * Exit code 2 means a wrong argument count and 0 means success.
 */
using System;
using System.Security;
using Intel.Manageability;

namespace Example
{
    /// <summary>
    /// Connects to a device and prints what a few jobs return.
    /// Usage: Example.exe HOST PORT USER PASSWORD
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: Example.exe HOST PORT USER PASSWORD");
                return 2;
            }
            // The password argument is copied character by character into a SecureString, the type
            // that ConnectionInfoEX takes.
            SecureString password = new SecureString();
            foreach (char c in args[3])
            {
                password.AppendChar(c);
            }
            ConnectionInfoEX info = new ConnectionInfoEX(args[0], args[2], password, false, string.Empty,
                ConnectionInfoEX.AuthMethod.Digest, null, null, null, false);
            // int.Parse throws on a non-numeric port, which ends the program with an unhandled
            // exception.
            info.Forwarder = new ConnectionInfoEX.TcpForwarder { Host = args[0], MainPort = int.Parse(args[1]) };

            using (IAMTInstance amt = AMTInstanceFactory.CreateEX(info))
            {
                Console.WriteLine("Firmware version: {0}.{1}", amt.MajorVersion, amt.MinorVersion);
                Console.WriteLine("FQDN: {0}", amt.GeneralInfo.GetFQDN(FQDN.Amt));
                Console.WriteLine("Features: {0}", string.Join(", ", amt.Features));
            }
            return 0;
        }
    }
}
