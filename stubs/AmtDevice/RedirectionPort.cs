// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file is the redirection port: a plain TCP service on 127.0.0.1 for the SOL and IDE-R
// sessions that the stand-in of the native redirection library (stubs/imrsdk) opens, one
// connection per session, with frames of u8 type | u32 payload length (little endian) | payload.
// A session starts with HELLO (u8 kind 1 SOL / 2 IDE-R, u16 + user, u16 + password), checked
// against the device's accounts and answered with HELLO_REPLY (0 ok, 1 bad credentials, 2 a
// session of that kind is already open). SOL echoes the text it receives, as a console on the far
// end would. IDE-R answers a state request and, on enable, reads the first 2048 bytes of the
// floppy and of the CD image through the library, counting what arrives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AmtDevice
{
    /// <summary>The redirection port: SOL and IDE-R sessions.</summary>
    public class RedirectionPort : IDisposable
    {
        private const byte Hello = 1, HelloReply = 2, Close = 3, SolData = 10,
            IderState = 20, IderStateReply = 21, IderRead = 22, IderData = 23;
        private const byte Sol = 1, Ider = 2;
        /// <summary>The length the device asks for from each drive when IDE-R is enabled.</summary>
        public const int ReadLength = 2048;

        private readonly Model model;
        private readonly object gate = new object();
        private readonly List<Session> sessions = new List<Session>();
        private readonly long[] iderBytes = new long[2];
        private readonly byte[][] iderData = new byte[2][];
        private TcpListener listener;

        public RedirectionPort(Model model)
        {
            this.model = model;
        }

        /// <summary>The port it listens on.</summary>
        public int Port { get; private set; }

        /// <summary>Image bytes received for a drive (0 floppy, 1 CD) since the start.</summary>
        public long ReceivedBytes(int drive)
        {
            lock (gate)
                return iderBytes[drive];
        }

        /// <summary>The last image data received for a drive (0 floppy, 1 CD), or null.</summary>
        public byte[] ReceivedData(int drive)
        {
            lock (gate)
                return iderData[drive];
        }

        /// <summary>Listens on the port (0 picks a free port).</summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "redirection port" }.Start();
        }

        /// <summary>Ends every open session from the device side: CLOSE, then the connection is closed.</summary>
        public void EndSessions()
        {
            Session[] open;
            lock (gate)
                open = sessions.ToArray();
            foreach (Session session in open)
            {
                session.Send(Close, new byte[0]);
                session.Client.Close();
            }
        }

        public void Dispose()
        {
            if (listener != null)
                listener.Stop();
            listener = null;
            EndSessions();
        }

        private void Accept()
        {
            TcpListener current = listener;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = current.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                client.NoDelay = true;
                new Thread(() => Serve(client)) { IsBackground = true, Name = "redirection session" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            Session session = new Session { Client = client, Stream = client.GetStream() };
            try
            {
                byte type;
                byte[] payload = Read(session.Stream, out type);
                if (payload == null || type != Hello)
                    return;
                session.Kind = payload[0];
                int at = 1;
                string user = Field(payload, ref at), password = Field(payload, ref at);
                byte status = Accepts(user, password) ? (byte)0 : (byte)1;
                lock (gate)
                {
                    if (status == 0 && sessions.Any(s => s.Kind == session.Kind))
                        status = 2;
                    if (status == 0)
                        sessions.Add(session);
                }
                session.Send(HelloReply, new[] { status });
                if (status != 0)
                    return;

                while ((payload = Read(session.Stream, out type)) != null && type != Close)
                {
                    if (type == SolData && session.Kind == Sol)
                    {
                        session.Send(SolData, payload);
                    }
                    else if (type == IderState && session.Kind == Ider && payload.Length >= 8)
                    {
                        session.Send(IderStateReply, new byte[] { 1 });
                        if (BitConverter.ToInt32(payload, 0) == 0)
                        {
                            for (byte drive = 0; drive < 2; drive++)
                            {
                                byte[] read = new byte[13];
                                read[0] = drive;
                                BitConverter.GetBytes(ReadLength).CopyTo(read, 9);
                                session.Send(IderRead, read);
                            }
                        }
                    }
                    else if (type == IderData && session.Kind == Ider && payload.Length >= 9 && payload[0] < 2)
                    {
                        lock (gate)
                        {
                            iderBytes[payload[0]] += payload.Length - 9;
                            iderData[payload[0]] = payload.Skip(9).ToArray();
                        }
                    }
                    else
                    {
                        break; // not a frame of this session
                    }
                }
            }
            catch (Exception)
            {
                // the connection went away
            }
            finally
            {
                lock (gate)
                    sessions.Remove(session);
                client.Close();
            }
        }

        /// <summary>True when the password is the one of the account (a plain password or an HA1 digest).</summary>
        private bool Accepts(string user, string password)
        {
            string stored;
            string realm;
            lock (model)
            {
                if (!model.Users.TryGetValue(user, out stored))
                    return false;
                realm = model.Realm;
            }
            if (!stored.StartsWith(Model.HA1Prefix))
                return stored == password;
            using (MD5 md5 = MD5.Create())
            {
                string ha1 = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(user + ":" + realm + ":" + password)))
                    .Replace("-", "").ToLowerInvariant();
                return string.Equals(ha1, stored.Substring(Model.HA1Prefix.Length), StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string Field(byte[] payload, ref int at)
        {
            int length = BitConverter.ToUInt16(payload, at);
            string text = Encoding.UTF8.GetString(payload, at + 2, length);
            at += 2 + length;
            return text;
        }

        /// <summary>One frame, or null at the end of the stream.</summary>
        private static byte[] Read(Stream stream, out byte type)
        {
            type = 0;
            byte[] header = ReadExactly(stream, 5);
            if (header == null)
                return null;
            type = header[0];
            int length = BitConverter.ToInt32(header, 1);
            if (length < 0 || length > 1 << 20)
                return null;
            return ReadExactly(stream, length);
        }

        private static byte[] ReadExactly(Stream stream, int length)
        {
            byte[] data = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(data, read, length - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return data;
        }

        private class Session
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public byte Kind;

            /// <summary>Sends one frame; frames of one session do not interleave.</summary>
            public void Send(byte type, byte[] payload)
            {
                byte[] frame = new byte[5 + payload.Length];
                frame[0] = type;
                BitConverter.GetBytes(payload.Length).CopyTo(frame, 1);
                payload.CopyTo(frame, 5);
                lock (this)
                {
                    try
                    {
                        Stream.Write(frame, 0, frame.Length);
                    }
                    catch (Exception)
                    {
                        // the connection went away
                    }
                }
            }
        }
    }
}
