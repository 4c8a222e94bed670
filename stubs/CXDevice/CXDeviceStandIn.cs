// STAND-IN for the CX sensor device. It answers the library's UDP scan and serves its TCP
// sessions (framed commands, keep-alives, sample streaming) on one loopback address, port 1234,
// keeping the state a device keeps: name, configuration, passwords, a 64 KiB scratchpad and a
// calibration block. Written from the library's callers (CXFramer, CXCom command classes,
// CXEthernet, RawSampleParser); it is not the device's firmware.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dormelia.Utils;

namespace Dormelia.Stubs
{
    public class CXDeviceStandIn : IDisposable
    {
        public const int Port = 1234;
        public const int PacketsPerSecond = 2000;

        // Device state
        public string ProcString = "R001-186-V2,2";
        public string SerialNumber = "CX1-000042";
        public string Name = "CX stand-in";
        public double Temperature = 23.5;
        public string SensorProcString = "R001-187-V1,3";
        public DateTime ManufactureDate = new DateTime(2023, 5, 17, 9, 30, 0);
        private byte[] Configuration = { 1, 1, 127, 0, 0, 2, 127, 0, 0, 1, 255, 0, 0, 0, Port >> 8, Port & 0xFF };
        private string[] Passwords = { "", "user", "admin", "core" };    // guest, user, admin, core
        private byte[] ScratchPad = new byte[0x10000];
        private byte[] Calibration = CalibrationBlock(
            "Calibration = Accel, Tilt\nAccel.Count = 1\nAccel.1.Type = Static\nAccel.1.ZeroGOffset = 32768\nAccel.1.Sensitivity = 16384.0\n" +
            "Tilt.Count = 1\nTilt.1.Type = Static\nTilt.1.ZeroGOffset = 0\nTilt.1.Sensitivity = 2097152\nDate = 2024-03-01 12:00:00\n");
        private List<byte> FirmwareImage = null, SensorFirmwareImage = null;

        private readonly IPAddress Address;
        private Socket Udp;
        private TcpListener Tcp;
        private volatile bool Running;
        private readonly List<Thread> Threads = new List<Thread>();
        private readonly List<Socket> Sessions = new List<Socket>();
        private readonly object StateLock = new object();

        public CXDeviceStandIn(IPAddress address)
        {
            Address = address;
        }

        public void Start()
        {
            Running = true;
            // The library's scanner binds 0.0.0.0:1234 on the same machine, so the port is shared.
            Udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            Udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Udp.Bind(new IPEndPoint(Address, Port));
            Tcp = new TcpListener(Address, Port);
            Tcp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Tcp.Start();
            Run(DiscoveryLoop);
            Run(AcceptLoop);
        }

        public void Stop()
        {
            Running = false;
            lock (Sessions)
                foreach (Socket s in Sessions) s.Close();
            Thread[] threads;
            lock (Threads) threads = Threads.ToArray();
            foreach (Thread t in threads) t.Join(2000);
            Udp.Close();
            Tcp.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run(ThreadStart loop)
        {
            Thread t = new Thread(loop) { IsBackground = true };
            lock (Threads) Threads.Add(t);
            t.Start();
        }

        // ---- Discovery: a command-0 frame gets the raw 86-byte ID datagram back -------------
        private void DiscoveryLoop()
        {
            byte[] buffer = new byte[2000];
            while (Running)
            {
                try
                {
                    if (!Udp.Poll(100000, SelectMode.SelectRead)) continue;
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = Udp.ReceiveFrom(buffer, ref from);
                    foreach (byte[] f in new FrameReader().Add(buffer, n))
                        if (f[0] == 0 && PacketDecoder.ExtractU16(f, 1) == 0)
                            Udp.SendTo(IdReply(), from);
                }
                catch (Exception) { if (!Running) return; }
            }
        }

        private byte[] IdReply()
        {
            PacketEncoder pe = new PacketEncoder();
            pe.Add((UInt16)86);
            pe.Add((UInt16)1);
            lock (StateLock)
            {
                pe.Add(ProcString, 32);
                pe.Add(SerialNumber, 16);
                pe.Add(Name, 32);
            }
            byte[] body = pe.ToArray();
            byte[] reply = new byte[body.Length + 2];
            Array.Copy(body, 0, reply, 2, body.Length);
            UInt16 crc = CRC16.ComputeCRC16(reply, 2, body.Length);
            reply[0] = (byte)(crc >> 8);
            reply[1] = (byte)crc;
            return reply;
        }

        // ---- Sessions -------------------------------------------------------------------------
        private void AcceptLoop()
        {
            while (Running)
            {
                try
                {
                    if (!Tcp.Pending()) { Thread.Sleep(20); continue; }
                    Socket s = Tcp.AcceptSocket();
                    s.NoDelay = true;
                    lock (Sessions) Sessions.Add(s);
                    Run(() => new Session(this, s).Loop());
                }
                catch (Exception) { if (!Running) return; }
            }
        }

        private class Session
        {
            private readonly CXDeviceStandIn Dev;
            private readonly Socket Sock;
            private readonly FrameReader Reader = new FrameReader();
            private readonly Stopwatch Clock = Stopwatch.StartNew();
            private long LastAlive = 0, LastSamples = 0, StreamStart = 0;
            internal int User = 0;
            internal bool Streaming = false;
            internal long PacketsSent = 0;

            public Session(CXDeviceStandIn dev, Socket sock)
            {
                Dev = dev;
                Sock = sock;
            }

            public void Loop()
            {
                byte[] buffer = new byte[65536];
                try
                {
                    while (Dev.Running)
                    {
                        if (Sock.Poll(5000, SelectMode.SelectRead))
                        {
                            int n = Sock.Receive(buffer);
                            if (n == 0) break;
                            foreach (byte[] f in Reader.Add(buffer, n))
                                Send(Dev.Answer(this, f));
                        }
                        long now = Clock.ElapsedMilliseconds;
                        if (Streaming && now - LastSamples >= 20)
                        {
                            LastSamples = now;
                            long due = (now - StreamStart) * PacketsPerSecond / 1000;
                            List<byte> payload = new List<byte>();
                            for (; PacketsSent < due && payload.Count < 30000; PacketsSent++)
                                payload.AddRange(Dev.SamplePacket(PacketsSent));
                            if (payload.Count > 0)
                                Send(EncodeFrame(new byte[] { 4, 0 }, payload.ToArray()));
                        }
                        if (now - LastAlive >= 1000)
                        {
                            LastAlive = now;
                            Send(new byte[] { 0xF0 });
                        }
                    }
                }
                catch (Exception) { }
                finally
                {
                    lock (Dev.Sessions) Dev.Sessions.Remove(Sock);
                    Sock.Close();
                }
            }

            internal void StartStream(bool enable)
            {
                Streaming = enable;
                PacketsSent = 0;
                StreamStart = LastSamples = Clock.ElapsedMilliseconds;
            }

            private void Send(byte[] data)
            {
                if (data != null) Sock.Send(data);
            }
        }

        // ---- Commands ---------------------------------------------------------------------------
        private class DeviceError : Exception
        {
            public readonly int Code;
            public DeviceError(int code, string message) : base(message) { Code = code; }
        }

        // Decodes one command frame (type, command, length, payload, checksum) and returns the
        // encoded response or error frame.
        private byte[] Answer(Session s, byte[] f)
        {
            if (f[0] != 0 || PacketDecoder.ExtractU16(f, 3) != f.Length - 7) return null;
            UInt16 cmd = PacketDecoder.ExtractU16(f, 1);
            byte[] payload = new byte[f.Length - 7];
            Array.Copy(f, 5, payload, 0, payload.Length);
            try
            {
                byte[] resp;
                lock (StateLock) resp = Command(s, cmd, payload);
                return EncodeFrame(new byte[] { 1, (byte)(cmd >> 8), (byte)cmd }, resp);
            }
            catch (DeviceError e)
            {
                return ErrorFrame(e.Code, e.Message);
            }
            catch (IndexOutOfRangeException)
            {
                return ErrorFrame(3, "Invalid payload length");
            }
        }

        private static byte[] ErrorFrame(int code, string message)
        {
            return EncodeFrame(new byte[] { 3, (byte)(code >> 8), (byte)code }, Encoding.ASCII.GetBytes(message));
        }

        private byte[] Command(Session s, UInt16 cmd, byte[] payload)
        {
            PacketDecoder d = new PacketDecoder();
            d.SetData(payload);
            PacketEncoder r = new PacketEncoder();
            if (cmd != 1 && payload.Length > 0 && d.Extract_U8() != 1)
                throw new DeviceError(4, "Unsupported packet format");
            r.Add((byte)1);
            switch (cmd)
            {
                case 1:     // ping: echo
                    return payload;
                case 2:     // identify
                    r.Add(ProcString, 32);
                    r.Add(SerialNumber, 16);
                    r.Add((byte)2); r.Add((byte)1); r.Add((UInt16)37);
                    break;
                case 3:     // login; guest with "" logs out
                    {
                        int user = d.Extract_U8();
                        string password = d.Extract_String(64);
                        bool ok = user < Passwords.Length && Passwords[user] == password;
                        if (ok) s.User = user;
                        r.Add((byte)(ok ? 0 : 2));
                        break;
                    }
                case 23:    // set password: the logged-in user, or a higher one
                    {
                        int user = d.Extract_U8();
                        string password = d.Extract_String(64);
                        bool ok = user >= 1 && user < Passwords.Length && s.User >= user;
                        if (ok) Passwords[user] = password;
                        r.Add(ok);
                        break;
                    }
                case 21:    // set name
                    Name = d.Extract_String(32);
                    r.Add(true);
                    break;
                case 22:    // get name
                    r.Add(Name, 32);
                    break;
                case 24:    // set configuration
                    Configuration = new byte[16];
                    Configuration[0] = 1;
                    Array.Copy(d.Extract_U8Array(15), 0, Configuration, 1, 15);
                    r.Add(true);
                    break;
                case 25:    // get configuration
                    return Configuration;
                case 32:    // status: operational, no fault bits
                    r.Add(true); r.Add((UInt32)0); r.Add((UInt32)0);
                    break;
                case 34:    // sensor information
                    r.Add(SensorProcString, 32);
                    r.Add((byte)1); r.Add((byte)4); r.Add((UInt16)7);
                    break;
                case 37:    // manufacture information
                    r.Add((byte)0);
                    r.Add(ProcString, 32);
                    r.Add(StringFormatting.DateTimeString(ManufactureDate), 32);
                    break;
                case 28:    // scratchpad write
                    {
                        uint address = d.Extract_U32(), count = d.Extract_U32();
                        CheckRange(address, count, ScratchPad.Length, "Scratchpad");
                        Array.Copy(d.Extract_U8Array((int)count), 0, ScratchPad, address, count);
                        r.Add(true);
                        break;
                    }
                case 29:    // scratchpad read
                case 27:    // calibration read
                    {
                        byte[] memory = (cmd == 29) ? ScratchPad : Calibration;
                        uint address = d.Extract_U32(), count = d.Extract_U32();
                        CheckRange(address, count, memory.Length, (cmd == 29) ? "Scratchpad" : "Calibration");
                        byte[] data = new byte[count];
                        Array.Copy(memory, address, data, 0, count);
                        return data;
                    }
                case 30:    // firmware update
                case 31:    // sensor firmware update
                    {
                        byte flags = d.Extract_U8();
                        uint count = d.Extract_U32();
                        bool ok = count <= 8192 && count == payload.Length - 6;
                        List<byte> image = (cmd == 30) ? FirmwareImage : SensorFirmwareImage;
                        if ((flags & 0x01) != 0) image = new List<byte>();
                        ok = ok && image != null;
                        if (ok) image.AddRange(d.Extract_U8Array((int)count));
                        if ((flags & 0x02) != 0 || !ok)
                        {
                            ok = ok && ImageValid(image.ToArray());
                            image = null;
                        }
                        if (cmd == 30) FirmwareImage = image; else SensorFirmwareImage = image;
                        r.Add(ok);
                        break;
                    }
                case 35:    // reboot
                    s.User = 0;
                    s.StartStream(false);
                    r.Add(true);
                    break;
                case 33:    // stream enable/disable
                    s.StartStream(d.Extract_Bool());
                    r.Add(true);
                    break;
                default:
                    throw new DeviceError(1, "Unknown command " + cmd);
            }
            return r.ToArray();
        }

        private static void CheckRange(uint address, uint count, int size, string what)
        {
            if ((ulong)address + count > (ulong)size)
                throw new DeviceError(2, string.Format("{0} access past end of memory: 0x{1:X}+{2}", what, address, count));
        }

        // Image header: CRC32 of bytes 4..end (big-endian), 4 marker bytes, big-endian payload length.
        private static bool ImageValid(byte[] image)
        {
            if (image.Length < 12) return false;
            if (PacketDecoderU32(image, 8) != image.Length - 12) return false;
            return PacketDecoderU32(image, 0) == CRC32.ComputeCRC32(image, 4);
        }

        private static uint PacketDecoderU32(byte[] d, int idx)
        {
            PacketDecoder p = new PacketDecoder();
            p.SetData(d, idx, 4);
            return p.Extract_U32();
        }

        // Header: CRC16 over bytes 2..Length+7, 0xBEEF, Length (U32); then the text.
        private static byte[] CalibrationBlock(string text)
        {
            PacketEncoder pe = new PacketEncoder();
            pe.Add((UInt16)0);
            pe.Add((UInt16)0xBEEF);
            pe.Add((UInt32)text.Length);
            pe.Add(Encoding.ASCII.GetBytes(text));
            byte[] block = pe.ToArray();
            UInt16 crc = CRC16.ComputeCRC16(block, 2, text.Length + 6);
            block[0] = (byte)(crc >> 8);
            block[1] = (byte)crc;
            return block;
        }

        // ---- Samples: one 7-bit packet per sample, as RawSampleParser reads them ------------------
        private byte[] SamplePacket(long n)
        {
            bool tilt = n % 200 == 0, temp = n % 2000 == 0;
            List<byte> p = new List<byte>();
            p.Add((byte)(0x80 | 0x01 | (tilt ? 0x02 : 0) | (temp ? 0x04 : 0)));
            p.Add((byte)((n >> 7) & 0x7F));
            p.Add((byte)(n & 0x7F));

            // Accel in counts (32768 = 0 g, 16384 per g): a slow 0.5 Hz sine of 0.5 g on X, 1 g on Z.
            double t = (double)n / PacketsPerSecond;
            uint[] accel = { (uint)(32768 + 8192 * Math.Sin(Math.PI * t)), 32768, 49152 };
            byte extra = 0;
            for (int a = 0; a < 3; a++)
            {
                p.Add((byte)((accel[a] >> 8) & 0x7F));
                p.Add((byte)(accel[a] & 0x7F));
                if ((accel[a] & 0x8000) != 0) extra |= (byte)(0x01 << a);
                if ((accel[a] & 0x0080) != 0) extra |= (byte)(0x08 << a);
            }
            p.Add(extra);

            if (tilt)
            {
                // 22-bit two's complement, 2^21 = sin 90°: 5° on X, -2° on Y.
                int[] tilts = { (int)(2097152 * Math.Sin(5 * Math.PI / 180)), (int)(2097152 * Math.Sin(-2 * Math.PI / 180)) };
                extra = 0;
                for (int a = 0; a < 2; a++)
                {
                    uint v = (uint)tilts[a] & 0x3FFFFF;
                    for (int k = 0; k < 3; k++)
                    {
                        byte b = (byte)(v >> (16 - 8 * k));
                        p.Add((byte)(b & 0x7F));
                        if ((b & 0x80) != 0) extra |= (byte)((0x01 << a) << (2 * k));
                    }
                }
                p.Add(extra);
            }
            if (temp)
            {
                int t12 = (int)Math.Round(Temperature * 16) & 0x0FFF;
                p.Add((byte)((t12 >> 7) & 0x7F));
                p.Add((byte)(t12 & 0x7F));
            }
            byte sum = 0;
            foreach (byte b in p) sum += b;
            p.Add((byte)(sum & 0x7F));
            return p.ToArray();
        }

        // ---- Framing: START, header and payload and their 16-bit sum (bytes >= 0xF0 stuffed), STOP --
        private static byte[] EncodeFrame(byte[] head, byte[] payload)
        {
            List<byte> body = new List<byte>(head);
            body.Add((byte)(payload.Length >> 8));
            body.Add((byte)payload.Length);
            body.AddRange(payload);
            UInt16 sum = 0;
            foreach (byte b in body) sum += b;
            body.AddRange(PacketEncoder.EncodeU16(sum));

            List<byte> frame = new List<byte> { 0xF1 };
            foreach (byte b in body)
            {
                if (b >= 0xF0) { frame.Add(0xF3); frame.Add((byte)(b & 0x0F)); }
                else frame.Add(b);
            }
            frame.Add(0xF2);
            return frame.ToArray();
        }

        // Unstuffs a byte stream into frames (type byte .. checksum), dropping keep-alives and
        // frames whose checksum does not match.
        private class FrameReader
        {
            private readonly List<byte> Frame = new List<byte>();
            private bool InFrame, InStuff;

            public List<byte[]> Add(byte[] data, int count)
            {
                List<byte[]> frames = new List<byte[]>();
                for (int i = 0; i < count; i++)
                {
                    byte b = data[i];
                    if (b == 0xF0) continue;
                    if (b == 0xF1) { InFrame = true; InStuff = false; Frame.Clear(); continue; }
                    if (b == 0xF3) { InStuff = InFrame; continue; }
                    if (b == 0xF2)
                    {
                        if (InFrame && Frame.Count >= 7)
                        {
                            UInt16 sum = 0;
                            for (int j = 0; j < Frame.Count - 2; j++) sum += Frame[j];
                            if (sum == ((Frame[Frame.Count - 2] << 8) | Frame[Frame.Count - 1]))
                                frames.Add(Frame.ToArray());
                        }
                        InFrame = false;
                        continue;
                    }
                    if (InFrame)
                    {
                        Frame.Add(InStuff ? (byte)(b | 0xF0) : b);
                        InStuff = false;
                    }
                }
                return frames;
            }
        }
    }
}
