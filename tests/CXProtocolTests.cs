/*
 * Checks CXCom's protocol layers on hand-built bytes with no device: CXFramer encoding and
 * decoding, search-term parsing and filtering in CXBaseInterface, ID scan replies, and
 * RawSampleParser. Frame and Packet rebuild the frame and sample-packet formats independently, so
 * the expected bytes come from a second implementation of the same rules. Decode and Parse push
 * bytes through one decoder or parser and collect what it yields. The first body byte sets the
 * frame kind: 0 gives a command, 1 a response, 3 an error and 4 samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dormelia.CX;
using Xunit;

namespace Dormelia.Tests
{
    public class CXProtocolTests
    {
        // START, the body and its big-endian 16-bit sum with bytes >= 0xF0 stuffed, STOP.
        static byte[] Frame(params byte[] body)
        {
            // The sum covers the unstuffed body only, and the two checksum bytes are then stuffed
            // like data.
            int sum = body.Sum(b => (int)b) & 0xFFFF;
            var all = body.Concat(new[] { (byte)(sum >> 8), (byte)sum });
            var f = new List<byte> { 0xF1 };
            foreach (byte b in all)
                f.AddRange(b >= 0xF0 ? new[] { (byte)0xF3, (byte)(b & 0x0F) } : new[] { b });
            f.Add(0xF2);
            return f.ToArray();
        }

        /// <summary>
        /// One decoder takes all the chunks, so a partial frame carries over between Parse calls.
        /// Only the last call's result is returned.
        /// </summary>
        static CXFramer.BaseFrame Decode(params byte[][] chunks)
        {
            var dec = new CXFramer.CXFrameDecoder();
            CXFramer.BaseFrame f = null;
            foreach (var c in chunks) f = dec.Parse(c);
            return f;
        }

        [Fact]
        public void CommandFrameEncodesStuffedAndDecodesPastKeepAlives()
        {
            var cf = new CXFramer.CommandFrame { Command = 0x1234, Payload = new byte[] { 0x01, 0xF0, 0xF3, 0xFF, 0x7F } };
            byte[] enc = CXFramer.CXFrameEncoder.EncodeFrame(cf);
            // The header is kind 0, command 0x1234 and length 5, followed by the payload with
            // 0xF0, 0xF3 and 0xFF stuffed. The body bytes sum to 941 = 0x03AD, the checksum just
            // before STOP.
            Assert.Equal(new byte[] { 0xF1, 0x00, 0x12, 0x34, 0x00, 0x05, 0x01, 0xF3, 0x00, 0xF3, 0x03, 0xF3, 0x0F, 0x7F, 0x03, 0xAD, 0xF2 }, enc);

            // Keep-alives after the header and between a STUFF byte and its nibble.
            var withAlive = enc.Take(3).Concat(new byte[] { 0xF0 }).Concat(enc.Skip(3).Take(5)).Concat(new byte[] { 0xF0 }).Concat(enc.Skip(8)).ToArray();
            // Data bytes of 0xF0 are always stuffed, so a bare 0xF0 can be dropped. That holds
            // even between F3 and its nibble, and command and payload still come back intact.
            var back = Assert.IsType<CXFramer.CommandFrame>(Decode(withAlive));
            Assert.Equal(0x1234, back.Command);
            Assert.Equal(cf.Payload, back.Payload);
        }

        [Fact]
        public void FrameWithWrongChecksumIsDroppedAndNextDecodes()
        {
            byte[] bad = CXFramer.CXFrameEncoder.EncodeFrame(new CXFramer.CommandFrame { Command = 2, Payload = new byte[] { 5 } });
            // Flips the low bit of the last checksum byte, just before STOP, so the sum no longer
            // matches.
            bad[bad.Length - 2] ^= 0x01;
            var dec = new CXFramer.CXFrameDecoder();
            // The bad frame and a valid response frame arrive in one chunk. The bad one is
            // dropped, and the response is returned from the same Parse call.
            var r = Assert.IsType<CXFramer.ResponseFrame>(dec.Parse(bad.Concat(Frame(1, 0, 2, 0, 2, 0xAA, 0xBB)).ToArray()));
            Assert.Equal(2, r.Response);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, r.Payload);
            // A Parse with no bytes returns null, showing nothing else remained buffered.
            Assert.Null(dec.Parse());
        }

        [Fact]
        public void FrameSplitAcrossTwoChunksDecodes()
        {
            byte[] f = Frame(3, 0, 7, 0, 4, (byte)'f', (byte)'a', (byte)'i', (byte)'l');
            var dec = new CXFramer.CXFrameDecoder();
            // The first six bytes are START and the five header bytes, stopping before the
            // payload. The first call therefore yields null, and the second completes the frame
            // from the kept bytes.
            Assert.Null(dec.Parse(f.Take(6).ToArray()));
            var e = Assert.IsType<CXFramer.ErrorFrame>(dec.Parse(f.Skip(6).ToArray()));
            Assert.Equal(7, e.Code);
            Assert.Equal("fail", e.Message);
        }

        static CXDevice Dev(string proc, string serial)
        {
            return new CXDevice(CXDevice.enDeviceInterface.Ethernet) { ProcString = proc, SerialNumber = serial, Ethernet_IPAddress = "127.0.0.1" };
        }

        [Fact]
        public void SearchKeepsSupportedDevicesMatchingModelAndSerial()
        {
            // Terms split on ':' and '='. Surrounding spaces are trimmed, keys and values are
            // upper-cased, and ';' splits one value into alternatives.
            var st = CXBaseInterface.ParseSearchTerms(" model = cx1 : serial=7;8 : Ethernet.IPAddress=127.0.0.1");
            Assert.Equal(new[] { "CX1" }, st["MODEL"]);
            Assert.Equal(new[] { "7", "8" }, st["SERIAL"]);

            CXDevice a = Dev("R001-186-V2,2", "7");
            // Only a survives. The second device repeats a's proc, serial and address and is
            // dropped as a duplicate. Serial 9 was not requested, and the R999 proc is unsupported
            // even though its serial 8 was.
            var found = CXBaseInterface.ProcessSearch(st, new List<CXDevice> { a, Dev("R001-186-V2,2", "7"), Dev("R001-186-V2,2", "9"), Dev("R999-001-V1,0", "8") });
            Assert.Equal(new[] { a }, found);
            // ProcessSearch also fills in Model for a device with a supported proc string.
            Assert.Equal("CX1", a.Model);

            // An unsupported proc is dropped even when the search names it.
            Assert.Empty(CXBaseInterface.ProcessSearch(CXBaseInterface.ParseSearchTerms("proc=R999-001-V1,0"), new List<CXDevice> { Dev("R999-001-V1,0", "8") }));
        }

        [Fact]
        public void IDScanResponseChecksCrcAndLength()
        {
            // CRC-16/CCITT-FALSE of bytes 2..85 is 0xF03C.
            byte[] resp = new byte[] { 0xF0, 0x3C, 0, 86, 0, 1 }
                .Concat(Encoding.ASCII.GetBytes("R001-186-V2,2".PadRight(32)))
                .Concat(Encoding.ASCII.GetBytes("1234").Concat(new byte[12]))
                .Concat(Encoding.ASCII.GetBytes("Lab CX").Concat(new byte[26])).ToArray();

            // The reply is 86 bytes: the CRC, the 16-bit length 86 and two more bytes. Then come
            // fixed fields of 32, 16 and 32 bytes for proc, serial and name, whose space or zero
            // padding is trimmed on parse.
            CXDevice d = CXBaseInterface.ParseIDScanResponse(resp, resp.Length, CXDevice.enDeviceInterface.Ethernet);
            Assert.Equal("R001-186-V2,2", d.ProcString);
            Assert.Equal("1234", d.SerialNumber);
            Assert.Equal("Lab CX", d.Name);

            // With one extra byte, the length of 87 no longer agrees with the declared 86, so
            // parsing returns null.
            Assert.Null(CXBaseInterface.ParseIDScanResponse(resp.Concat(new byte[1]).ToArray(), 87, CXDevice.enDeviceInterface.Ethernet));
            // Byte 80 lies in the name field, inside the CRC-covered range, so one flipped bit
            // fails the check and the reply is rejected.
            resp[80] ^= 0x01;
            Assert.Null(CXBaseInterface.ParseIDScanResponse(resp, resp.Length, CXDevice.enDeviceInterface.Ethernet));
        }

        // Header 0x80 | flags, 7-bit counter pair, fields, then the 7-bit byte sum.
        static byte[] Packet(int flags, int count, params byte[] fields)
        {
            // The counter is split into two 7-bit bytes, so it runs from 0 to 0x3FFF. For example,
            // 0x3FFD becomes 0x7F 0x7D.
            var p = new List<byte> { (byte)(0x80 | flags), (byte)(count >> 7), (byte)(count & 0x7F) };
            p.AddRange(fields);
            // The check byte is the sum of header, counter and fields, kept to 7 bits, so it stays
            // below 0x80 like the other bytes after the header.
            p.Add((byte)(p.Sum(b => (int)b) & 0x7F));
            return p.ToArray();
        }

        static List<CXCom.RawSample> Parse(params byte[][] packets)
        {
            var parser = new CXCom.RawSampleParser();
            // A lone 0x80 follows the last packet, the same trailer the sample frame test appends
            // to its payload.
            parser.Add(packets.SelectMany(p => p).Concat(new byte[] { 0x80 }).ToArray());
            var ret = new List<CXCom.RawSample>();
            // GetSample returns null once no complete sample is left, which ends the loop.
            for (var s = parser.GetSample(); s != null; s = parser.GetSample()) ret.Add(s);
            return ret;
        }

        [Fact]
        public void SampleFrameDecodesAccelTiltAndTemperature()
        {
            // Flag bits select the fields, as flags 7, 6, 5 and 1 in these tests show. Bit 1 is
            // acceleration (7 bytes), bit 2 is tilt (7 bytes) and bit 4 is temperature (2 bytes).
            byte[] p1 = Packet(7, 0x10,
                0x00, 0x01, 0x12, 0x34, 0x00, 0x00, 0x29,   // accel 0x8081, 0x1234, 0x0080 (bits from 0x29)
                0x20, 0x00, 0x01, 0x40, 0x00, 0x00, 0x00,   // tilt: bit 21 negative, bit 22 positive limit
                0x1F, 0x70);                                // temp 0xFF0 = -1.0
            // Flags 6 leave out acceleration, so the second sample's AccelerationValid is false.
            byte[] p2 = Packet(6, 0x11,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x29,   // tilt: bit 23 negative limit, Y 0x008080
                0x03, 0x10);                                // temp 0x190 = 25.0
            byte[] payload = p1.Concat(p2).Concat(new byte[] { 0x80 }).ToArray();
            var sf = Assert.IsType<CXFramer.SampleFrame>(Decode(Frame(new byte[] { 4, 0, 0, (byte)payload.Length }.Concat(payload).ToArray())));
            Assert.Equal(0, sf.Format);

            var parser = new CXCom.RawSampleParser();
            parser.Add(sf.Payload);
            CXCom.RawSample s1 = parser.GetSample(), s2 = parser.GetSample();
            Assert.Null(parser.GetSample());

            Assert.True(s1.AccelerationValid && s1.TiltValid && s1.TemperatureValid);
            Assert.Equal(new uint[] { 0x8081, 0x1234, 0x0080 }, new[] { s1.Acceleration_X, s1.Acceleration_Y, s1.Acceleration_Z });
            Assert.Equal(new[] { -2097151, 0x3FFFFF }, new[] { s1.Tilt_X, s1.Tilt_Y });
            // Temperature joins two 7-bit bytes into a signed 12-bit count of sixteenths. The
            // bytes 0x1F, 0x70 give 0xFF0 = -16, so -1.0, and 0x03, 0x10 give 0x190 = 400, so
            // 25.0.
            Assert.Equal(-1.0, s1.Temperature);

            Assert.False(s2.AccelerationValid);
            Assert.Equal(new[] { -0x400000, 0x8080 }, new[] { s2.Tilt_X, s2.Tilt_Y });
            Assert.Equal(25.0, s2.Temperature);
            // Sample numbers start at 0 whatever the packet counter, here 0x10 and 0x11.
            Assert.Equal(new ulong[] { 0, 1 }, new[] { s1.SampleNumber, s2.SampleNumber });
        }

        [Fact]
        public void DroppedPacketsAcrossCounterWrapAreFilledIn()
        {
            // Builds a 7-byte acceleration field whose second byte is x.
            byte[] Accel(int x) { return new byte[] { 0, (byte)x, 0, 0, 0, 0, 0 }; }
            // 0x3FFE, 0x3FFF, 0 and 1 are lost. One sample comes out per packet, so four more
            // packets bring out the reconstructed ones and the one counted 2.
            var s = Parse(Packet(5, 0x3FFD, Accel(1).Concat(new byte[] { 0x03, 0x10 }).ToArray()),
                Packet(1, 2, Accel(2)), Packet(1, 3, Accel(3)), Packet(1, 4, Accel(4)), Packet(1, 5, Accel(5)), Packet(1, 6, Accel(6)));

            // The counter wraps from 0x3FFF to 0, so the step from 0x3FFD to 2 skips four packets.
            // These come out as Missing samples numbered 1 to 4.
            Assert.Equal(new[] { false, true, true, true, true, false }, s.Select(x => x.Missing));
            // Filled-in samples repeat the last received acceleration value, 1, while the sample
            // counted 2 carries its own value, 2.
            Assert.Equal(new uint[] { 1, 1, 1, 1, 1, 2 }, s.Select(x => x.Acceleration_X));
            Assert.Equal(new ulong[] { 0, 1, 2, 3, 4, 5 }, s.Select(x => x.SampleNumber));
        }
    }
}
