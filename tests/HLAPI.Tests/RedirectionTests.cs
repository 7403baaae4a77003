/*
 * Tests serial-over-LAN and IDE redirection sessions against the simulated device's redirection
 * port. It checks session states and events, data passed each way, byte counts, the limit of one
 * SOL session, and the device's listener and interface settings. SOL and IDER events arrive
 * asynchronously, so each handler appends to a list under a lock and the test polls with
 * Eventually. Temporary images made by Image are deleted in Dispose after each test. Received sums
 * what the device logged for floppy and CD, so a test can compare counts before and after a
 * session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Intel.Manageability;
using Intel.Manageability.Exceptions;
using Intel.Manageability.Redirection;
using Xunit;

namespace HLAPI.Tests
{
    public class RedirectionTests : IClassFixture<DeviceFixture>, IDisposable
    {
        private readonly DeviceFixture fixture;
        /// <summary>
        /// Image paths made during one test. xUnit builds a new test object for each test and calls
        /// Dispose after it.
        /// </summary>
        private readonly List<string> files = new List<string>();

        public RedirectionTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        public void Dispose()
        {
            foreach (string file in files)
                File.Delete(file);
        }

        /// <summary>A temporary image file of the given length whose bytes count up from seed.</summary>
        private string Image(int length, int seed)
        {
            string path = Path.Combine(Path.GetTempPath(), "redir-test-" + Guid.NewGuid() + ".img");
            // The byte cast wraps, so Image(1000, 7) holds 7 up to 255, then 0, 1 and so on.
            // Different seeds therefore give the floppy and CD different contents.
            File.WriteAllBytes(path, Enumerable.Range(seed, length).Select(i => (byte)i).ToArray());
            files.Add(path);
            return path;
        }

        private string Service(string property)
        {
            lock (fixture.Device.Model)
                return fixture.Device.Model.Find("AMT_RedirectionService", null)[property];
        }

        private void SetListener(string value)
        {
            lock (fixture.Device.Model)
                fixture.Device.Model.Find("AMT_RedirectionService", null)["ListenerEnabled"] = value;
        }

        /// <summary>IDE-R image bytes the device received, floppy and CD, since it started.</summary>
        private long Received()
        {
            // Index 0 holds floppy bytes and index 1 CD bytes, matching the ReceivedData
            // comparisons below.
            return fixture.Device.Redirection.ReceivedBytes(0) + fixture.Device.Redirection.ReceivedBytes(1);
        }

        /// <summary>Waits up to 5 s for the condition.</summary>
        private static bool Eventually(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Checks the condition every 20 ms. Once 5 s have passed with it still false it
            // returns false, so the surrounding Assert.True fails instead of the test hanging.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void SolTextWrittenComesBackThroughOnStatusChange()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IRedirectionSOL sol = amt.RedirectionSOL;
                List<SOLState> states = new List<SOLState>();
                StringBuilder received = new StringBuilder();
                // Every state is recorded, and DataAvailable payloads are decoded as UTF-8 and
                // appended, all under the lock that the polling below also takes.
                sol.OnStatusChange += (sender, e) =>
                {
                    lock (states)
                    {
                        states.Add(e.State);
                        if (e.State == SOLState.DataAvailable)
                            received.Append(Encoding.UTF8.GetString(e.Data));
                    }
                };

                sol.StartSOL();
                Assert.Equal(SOLState.ConnectionAlive, sol.CurrentSessionState);
                sol.Write("text");
                // The written text comes back only through the event, so the test polls for it.
                Assert.True(Eventually(() => { lock (states) return received.ToString() == "text"; }));
                sol.StopSOL();

                Assert.Equal(SOLState.ConnectionClosed, sol.CurrentSessionState);
                // The closed state is current as soon as StopSOL returns, but its event may come
                // later, so the last recorded state is polled.
                Assert.True(Eventually(() => { lock (states) return states.Last() == SOLState.ConnectionClosed; }));
                Assert.Equal(SOLState.ConnectionAlive, states[0]);
            }
        }

        [Fact]
        public void DisposingRightAfterASolSessionLeavesTheProcessAlive()
        {
            // Runs SolDispose.exe under mono from the test directory, passing the device port,
            // redirection port, user and password. Both output streams are captured to serve as
            // the failure message.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", "SolDispose.exe", fixture.Device.Port,
                fixture.Device.RedirectionPort, DeviceFixture.User, DeviceFixture.Password))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process run = Process.Start(start))
            {
                string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
                Assert.True(run.WaitForExit(30000));
                // An exit code of 0 and the word alive in the output count as the process
                // surviving.
                Assert.True(run.ExitCode == 0, output);
                Assert.Contains("alive", output);
            }
        }

        [Fact]
        public void ASessionTurnsTheListenerOnAndStoppingRestoresIt()
        {
            // The listener is turned off first, so the test can see the session turn it on. The
            // finally sets it back to true.
            SetListener("false");
            try
            {
                using (IAMTInstance amt = fixture.Connect())
                {
                    amt.RedirectionSOL.StartSOL();
                    Assert.Equal("true", Service("ListenerEnabled"));
                    amt.RedirectionSOL.StopSOL();
                    // StopSOL puts back the value the listener had before the session.
                    Assert.Equal("false", Service("ListenerEnabled"));
                }
            }
            finally
            {
                SetListener("true");
            }
        }

        [Fact]
        public void ASessionTheDeviceEndsIsReportedDropped()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IRedirectionSOL sol = amt.RedirectionSOL;
                List<SOLState> states = new List<SOLState>();
                sol.OnStatusChange += (sender, e) => { lock (states) states.Add(e.State); };
                sol.StartSOL();
                // The device ends the session from its side. The library must report
                // ConnectionDropped both as the last event and as the current state.
                fixture.Device.Redirection.EndSessions();

                Assert.True(Eventually(() => { lock (states) return states.Last() == SOLState.ConnectionDropped; }));
                Assert.Equal(SOLState.ConnectionDropped, sol.CurrentSessionState);
            }
        }

        [Fact]
        public void ASecondSolSessionIsRefusedAsInUse()
        {
            using (IAMTInstance first = fixture.Connect())
            using (IAMTInstance second = fixture.Connect())
            {
                first.RedirectionSOL.StartSOL();
                // Both instances connect to one device, so the second StartSOL gets
                // IMR_RES_SESSION_IN_USE. The first session is then stopped to free the device.
                IMRException e = Assert.Throws<IMRException>(() => second.RedirectionSOL.StartSOL());
                Assert.Equal(IMRResult.IMR_RES_SESSION_IN_USE, e.IMRresult);
                first.RedirectionSOL.StopSOL();
            }
        }

        [Fact]
        public void IderStatisticsCountTheImageReads()
        {
            string floppy = Image(4096, 1), cd = Image(1000, 7);
            using (IAMTInstance amt = fixture.Connect())
            {
                IRedirectionIDER ider = amt.RedirectionIDER;
                List<IDERState> states = new List<IDERState>();
                ider.OnStatusChange += (sender, e) => { lock (states) states.Add(e.State); };

                long before = Received();
                ider.StartIDER(cd, floppy);
                Assert.Equal(IDERState.ConnectionAlive, ider.CurrentSessionState);
                IDERStatistics statistics = null;
                // Only the first ReadLength floppy bytes are received, but all of the CD is. Both
                // DataSent and the device's count therefore settle at ReadLength + 1000. The
                // statistics variable keeps the last poll for the asserts below.
                Assert.True(Eventually(() => (statistics = ider.GetStatistics()).DataSent == AmtDevice.RedirectionPort.ReadLength + 1000 && Received() - before == AmtDevice.RedirectionPort.ReadLength + 1000));
                Assert.Equal(File.ReadAllBytes(floppy).Take(AmtDevice.RedirectionPort.ReadLength), fixture.Device.Redirection.ReceivedData(0));
                Assert.Equal(File.ReadAllBytes(cd), fixture.Device.Redirection.ReceivedData(1));
                // The state request and two image reads each way; a healthy session.
                Assert.Equal(3u, statistics.PacketsSent);
                Assert.Equal(3u, statistics.PacketsReceived);
                Assert.Equal((uint)AmtDevice.RedirectionPort.ReadLength, statistics.LastCmdLength);
                Assert.False(statistics.ErrorState);
                Assert.False(statistics.DataTransfer);
                ider.StopIDER();

                Assert.Equal(IDERState.ConnectionClosed, ider.CurrentSessionState);
                Assert.True(Eventually(() => { lock (states) return states.Last() == IDERState.ConnectionClosed; }));
                Assert.Equal(IDERState.ConnectionAlive, states[0]);
            }
        }

        [Fact]
        public void IderWithACdOnlyRedirectsABlankFloppyRemovedAtStop()
        {
            string cd = Image(1000, 7);
            using (IAMTInstance amt = fixture.Connect())
            {
                IRedirectionIDER ider = amt.RedirectionIDER;
                long before = Received();
                ider.StartIDERCD(cd);
                // Given only a CD, the library creates a floppy image file itself and exposes its
                // path through Floppy.
                string floppy = ider.Floppy;
                Assert.True(File.Exists(floppy));
                Assert.True(Eventually(() => ider.GetStatistics().DataSent == AmtDevice.RedirectionPort.ReadLength + 1000 && Received() - before == AmtDevice.RedirectionPort.ReadLength + 1000));
                // The device receives ReadLength zero bytes from that floppy, so the created image
                // is blank, and StopIDER deletes the file.
                Assert.Equal(new byte[AmtDevice.RedirectionPort.ReadLength], fixture.Device.Redirection.ReceivedData(0));
                ider.StopIDER();
                Assert.False(File.Exists(floppy));
            }
        }

        [Fact]
        public void IderWithAMissingImageFailsWithInvalidParameter()
        {
            string floppy = Image(4096, 1);
            using (IAMTInstance amt = fixture.Connect())
            {
                IMRException e = Assert.Throws<IMRException>(() =>
                    amt.RedirectionIDER.StartIDER(Path.Combine(Path.GetTempPath(), "redir-test-missing.iso"), floppy));
                Assert.Equal(IMRResult.IMR_RES_INVALID_PARAMETER, e.IMRresult);
                // The failed start leaves the session closed.
                Assert.Equal(IDERState.ConnectionClosed, amt.RedirectionIDER.CurrentSessionState);
            }
        }

        [Fact]
        public void InterfaceStatesAreSetAndReadPerInterface()
        {
            using (IAMTInstance amt = fixture.Connect())
            {
                IRedirectionSOL sol = amt.RedirectionSOL;
                IRedirectionIDER ider = amt.RedirectionIDER;
                // The service's EnabledState combines both interfaces: 32771 with both on, 32769
                // with SOL off and 32768 with both off. Above 32768, SOL therefore counts as 2 and
                // IDER as 1.
                sol.SetInterfaceState(false);
                Assert.False(sol.GetInterfaceState());
                Assert.True(ider.GetInterfaceState());
                Assert.Equal("32769", Service("EnabledState"));
                ider.SetInterfaceState(false);
                Assert.False(ider.GetInterfaceState());
                Assert.Equal("32768", Service("EnabledState"));
                // Both interfaces are turned back on, so the shared device ends with both enabled.
                ider.SetInterfaceState(true);
                sol.SetInterfaceState(true);
                Assert.True(sol.GetInterfaceState());
                Assert.True(ider.GetInterfaceState());
                Assert.Equal("32771", Service("EnabledState"));
            }
        }
    }
}
