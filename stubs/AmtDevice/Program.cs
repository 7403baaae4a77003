// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file is the console entry: it reads the command line, starts a Device and waits.
using System;
using System.Linq;
using System.Threading;

namespace AmtDevice
{
    internal static class Program
    {
        private const string Usage =
@"AmtDevice - the stand-in device: a plain stand-in for the management firmware, serving
WS-Management (SOAP over HTTP, Digest authentication) on http://127.0.0.1:PORT/wsman from
CIM instances loaded from XML data files (format: see the comment at the top of Data/core.xml).

Usage: mono AmtDevice.exe [--port 16992] [--redirection-port 16994] [--user admin]
                          [--password P@ssw0rd] [--master-password M] [--data PATH]

  --port N              WS-Management port (0 picks a free port)
  --redirection-port N  redirection port: SOL and IDE-R sessions (0 picks a free port)
  --user NAME           the account accepted at start
  --password TEXT       its password
  --master-password M   a digest master password: the user's password is then the one
                        derived from it (Base64(HMAC-SHA256(M, realm + user)))
  --data PATH           a data file or a folder of *.xml data files
                        (default: every *.xml file in the Data folder next to AmtDevice.exe)
  --help                this text

It runs until Enter or Ctrl+C (until killed when standard input is not a terminal).";

        private static int Main(string[] args)
        {
            DeviceOptions options = new DeviceOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(value); i++; break;
                    case "--redirection-port": options.RedirectionPort = int.Parse(value); i++; break;
                    case "--user": options.User = value; i++; break;
                    case "--password": options.Password = value; i++; break;
                    case "--master-password": options.MasterPassword = value; i++; break;
                    case "--data": options.DataPath = value; i++; break;
                    case "--help":
                    case "-h":
                        Console.WriteLine(Usage);
                        return 0;
                    default:
                        Console.Error.WriteLine("Unknown option " + args[i] + "\n\n" + Usage);
                        return 2;
                }
            }

            using (Device device = new Device(options))
            {
                device.Start();
                Console.WriteLine("AmtDevice listening on http://127.0.0.1:" + device.Port + "/wsman");
                Console.WriteLine("Redirection port 127.0.0.1:" + device.RedirectionPort);
                Instance version = device.Model.OfClass("CIM_SoftwareIdentity").FirstOrDefault(i => i["InstanceID"] == "AMT FW Core Version");
                Instance settings = device.Model.OfClass("AMT_GeneralSettings").FirstOrDefault();
                Console.WriteLine("Firmware " + version?["VersionString"] + ", FQDN " + settings?["HostName"] + "." + settings?["DomainName"]);
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                if (!Console.IsInputRedirected)
                    new Thread(() => { Console.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
