using System;
using System.Security;
using System.Threading;
using Intel.Manageability;
using Intel.Manageability.Redirection;

namespace SolDispose
{
    /// <summary>
    /// Opens a SOL session, stops it and disposes the instance while the session's loop still
    /// holds its last notification, in a process that an unhandled exception on a thread-pool
    /// thread ends (the test host keeps such an exception from ending its own process).
    /// Usage: SolDispose.exe PORT REDIRECTION_PORT USER PASSWORD; prints "alive" and returns 0.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            SecureString password = new SecureString();
            foreach (char c in args[3])
            {
                password.AppendChar(c);
            }
            ConnectionInfoEX info = new ConnectionInfoEX("127.0.0.1", args[2], password, false, string.Empty,
                ConnectionInfoEX.AuthMethod.Digest, null, null, null, false);
            info.Forwarder = new ConnectionInfoEX.TcpForwarder { Host = "127.0.0.1", MainPort = int.Parse(args[0]), RedirectPort = int.Parse(args[1]) };

            ManualResetEvent closing = new ManualResetEvent(false), disposed = new ManualResetEvent(false);
            IAMTInstance amt = AMTInstanceFactory.CreateEX(info);
            amt.RedirectionSOL.OnStatusChange += (sender, e) =>
            {
                // the loop's last notification waits until the instance is disposed
                if (e.State == SOLState.ConnectionClosed && Thread.CurrentThread.IsThreadPoolThread)
                {
                    closing.Set();
                    disposed.WaitOne(5000);
                }
            };
            amt.RedirectionSOL.StartSOL();
            amt.RedirectionSOL.StopSOL();
            closing.WaitOne(5000);
            amt.Dispose();
            disposed.Set();
            Thread.Sleep(500);
            Console.WriteLine("alive");
            return 0;
        }
    }
}
