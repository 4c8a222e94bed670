using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Dormelia.CX;
using Dormelia.Stubs;
using DynamicGraph;
using Example;
using Xunit;

namespace Dormelia.Tests
{
    // Every scan binds UDP port 1234, so the device tests run one at a time.
    [CollectionDefinition("CX device", DisableParallelization = true)]
    public class CXDeviceCollection { }

    /// <summary>
    /// CXCom against the CX device stand-in on 127.0.0.2 over the real Ethernet path (UDP scan,
    /// TCP session, framing, keep-alives). Searches always name the loopback address.
    /// </summary>
    [Collection("CX device")]
    public class CXDeviceTests : IDisposable
    {
        /// <summary>
        /// Extra terms are appended after ':' separators, as in Search + ":MODEL=CX1", so every
        /// search keeps the interface and address terms.
        /// </summary>
        const string Search = "INTERFACE=ETHERNET:ETHERNET.IPADDRESS=127.0.0.2";
        readonly CXDeviceStandIn device = new CXDeviceStandIn(IPAddress.Parse("127.0.0.2"));
        readonly CXCom com = new CXCom();

        /// <summary>
        /// The device must be listening before any test scans or connects.
        /// </summary>
        public CXDeviceTests()
        {
            device.Start();
        }

        /// <summary>
        /// Disconnect runs here even when a test has already disconnected, so a second call must do
        /// no harm. It comes before Stop so the session ends while the device still answers.
        /// </summary>
        public void Dispose()
        {
            com.Disconnect();
            device.Stop();
        }

        /// <summary>
        /// Returns the same com so calls can chain, as in Connected().Identify().
        /// </summary>
        CXCom Connected()
        {
            com.Connect(Search);
            return com;
        }

        [Fact]
        public void ListDevicesFiltersByModelAndSerial()
        {
            // Both MODEL and SERIAL match the device, so exactly one entry comes back, carrying
            // the address, proc string and name from its scan reply.
            var found = com.ListDevices(Search + ":MODEL=CX1:SERIAL=CX1-000042");
            var d = Assert.Single(found);
            Assert.Equal("127.0.0.2", d.Ethernet_IPAddress);
            Assert.Equal("R001-186-V2,2", d.ProcString);
            Assert.Equal("CX stand-in", d.Name);

            // A search that matches nothing gives an empty list from ListDevices, while Connect
            // with no match throws instead.
            Assert.Empty(com.ListDevices(Search + ":SERIAL=CX1-999999"));
            var ex = Assert.Throws<CXException>(() => com.Connect(Search + ":MODEL=CX9"));
            Assert.Contains("No device found", ex.Message);
        }

        [Fact]
        public void ConnectIdentifiesAndCommandsAfterDisconnectThrow()
        {
            Connected();
            Assert.True(com.IsConnected());
            Assert.Equal("127.0.0.2", com.ConnectedDevice.Ethernet_IPAddress);
            var id = com.Identify();
            Assert.Equal("CX1", id.Model);
            Assert.Equal(2, id.Revision);
            Assert.Equal("CX1-000042", id.SerialNumber);
            Assert.Equal("2.1.37", id.FirmwareVersion);

            com.Disconnect();
            Assert.False(com.IsConnected());
            Assert.Null(com.ConnectedDevice);
            var ex = Assert.Throws<CXException>(() => com.GetDeviceName());
            Assert.Contains("not connected", ex.Message);

            // With the cache on, a device swapped in at the address is identified afresh.
            com.CacheEnable = true;
            Connected().Identify();
            com.Disconnect();
            // The serial changes only between sessions, so reusing the identity from the first
            // connection would still report CX1-000042.
            device.SerialNumber = "CX1-000043";
            Assert.Equal("CX1-000043", Connected().Identify().SerialNumber);
            com.Disconnect();

            // Nothing listens on 127.0.0.3: the refusal itself is reported.
            ex = Assert.Throws<CXException>(() => com.Connect(new CXDevice(CXDevice.enDeviceInterface.Ethernet) { Ethernet_IPAddress = "127.0.0.3" }));
            // Connect is given a CXDevice directly, with no search, so the error concerns the
            // connection itself and not "No device found".
            Assert.Contains("Unable to connect to device", ex.Message);
        }

        [Fact]
        public void PingEchoesDataWithControlBytes()
        {
            // Bytes 0xF0..0xFF go out stuffed and must come back unchanged.
            byte[] data = Enumerable.Range(0, 56).Select(i => (byte)(0xF0 + i % 16 - (i % 3) * 40)).ToArray();
            // Every index with i % 3 == 0 gives 0xF0 + i % 16, which always lies in 0xF0..0xFF.
            // The other indexes drop by 40 or 80: i = 1 gives 0xC9 and i = 2 gives 0xA2. The test
            // passes if Ping returns without throwing.
            Connected().Ping(data);
        }

        [Fact]
        public void LoginChecksPasswordsAndSetPasswordTakesEffect()
        {
            Connected();
            // The right password gives Ok, a wrong one gives Denied, and Logout reports Ok.
            Assert.Equal(CXCom.LoginStatus.Ok, com.Login(CXCom.LoginUserID.Admin, "admin"));
            Assert.Equal(CXCom.LoginStatus.Denied, com.Login(CXCom.LoginUserID.Admin, "wrong"));
            Assert.Equal(CXCom.LoginStatus.Ok, com.Logout());

            // The Logout above ended the session, so this logs in again before changing the
            // password. Afterwards only the new password is accepted.
            Assert.Equal(CXCom.LoginStatus.Ok, com.Login(CXCom.LoginUserID.Admin, "admin"));
            Assert.True(com.SetPassword(CXCom.LoginUserID.Admin, "s3cret"));
            Assert.Equal(CXCom.LoginStatus.Denied, com.Login(CXCom.LoginUserID.Admin, "admin"));
            Assert.Equal(CXCom.LoginStatus.Ok, com.Login(CXCom.LoginUserID.Admin, "s3cret"));
        }

        [Fact]
        public void SetNameThenGetName()
        {
            Connected();
            // SetDeviceName returns true once accepted, and the name read back must match exactly,
            // spaces included.
            Assert.True(com.SetDeviceName("Bridge pier 7"));
            Assert.Equal("Bridge pier 7", com.GetDeviceName());
        }

        [Fact]
        public void SetConfigurationThenGetItAndInvalidAddressThrowsBeforeSending()
        {
            Connected();
            var c = new CXCom.DeviceConfiguration
            {
                IPAcquisition = CXCom.DeviceConfiguration.IPAcquireMethod.Manual,
                IPAddress = "127.0.0.9", Gateway = "127.0.0.1", NetMask = "255.0.0.0", Port = 4321
            };
            Assert.True(com.SetDeviceConfiguration(c));

            // 300 lies outside 0..255 for an octet, so SetDeviceConfiguration rejects the address
            // with a CXException.
            var bad = new CXCom.DeviceConfiguration { IPAddress = "300.1.2.3" };
            var ex = Assert.Throws<CXException>(() => com.SetDeviceConfiguration(bad));
            Assert.Contains("Invalid IP Address", ex.Message);

            // Nothing was sent: the next reply is the configuration set above.
            var back = com.GetDeviceConfiguration();
            Assert.Equal(CXCom.DeviceConfiguration.IPAcquireMethod.Manual, back.IPAcquisition);
            Assert.Equal("127.0.0.9", back.IPAddress);
            Assert.Equal("127.0.0.1", back.Gateway);
            Assert.Equal("255.0.0.0", back.NetMask);
            Assert.Equal(4321, back.Port);
        }

        [Fact]
        public void StatusSensorManufactureInformationAndCalibrationDate()
        {
            Connected();
            // All five status flags are expected set for the device as started.
            var st = com.GetDeviceStatus();
            Assert.True(st.Operational && st.System_ID && st.System_Other && st.Sensor_Detect && st.Sensor_Other);

            var si = com.GetSensorInformation();
            Assert.Equal("R001-187-V1,3", si.ProcString);
            Assert.Equal("1.4.7", si.FirmwareVersion);

            var mi = com.GetManufactureInfo();
            Assert.Equal("R001-186-V2,2", mi.ProcessorBoard_ProcNumber);
            // ManufacturerDate comes back as a DateTime, while GetCalibrationDate below returns
            // its date as text.
            Assert.Equal(new DateTime(2023, 5, 17, 9, 30, 0), mi.ManufacturerDate);

            Assert.Equal("2024-03-01 12:00:00", com.GetCalibrationDate());
        }

        [Fact]
        public void ScratchPadRoundTripsAcrossChunksAndReadPastEndBringsErrorFrame()
        {
            Connected();
            // The i / 256 term stops the pattern from repeating every 256 bytes, so a block
            // landing at the wrong offset would not match. For example, i = 256 gives byte 1,
            // where i = 0 gives 0.
            byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
            // Writes at offset 1000 and reads the same 10000-byte range back, which must come back
            // whole.
            Assert.True(com.SetScratchPad(1000, data));
            Assert.Equal(data, com.GetScratchPad(1000, 10000));

            // The range ends at 0xFFF0 + 0x20 = 0x10010, beyond 0xFFFF, so the device answers with
            // an error frame instead of data.
            var ex = Assert.Throws<CXException>(() => com.GetScratchPad(0xFFF0, 0x20));
            // The exception message carries the device's error code and text as received.
            Assert.Contains("Error response received, 2 : Scratchpad access past end of memory", ex.Message);
            // The session goes on after the error frame.
            Assert.Equal(data.Take(16), com.GetScratchPad(1000, 16));
        }

        [Fact]
        public void StreamGivesCalibratedAndRawSamples()
        {
            Connected();
            Assert.True(com.StreamEnable());
            // The 300 ms wait lets enough samples arrive for the count check below.
            Thread.Sleep(300);
            // The calibration block's "16384.0" reads the same where a comma is the decimal mark.
            var culture = Thread.CurrentThread.CurrentCulture;
            // The culture is changed only around GetSamples, and the finally block restores it
            // even when the call throws.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            List<CXCom.Sample> cal;
            try { cal = com.GetSamples(); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Assert.True(cal.Count > 400, "calibrated samples: " + cal.Count);
            var first = cal[0];
            Assert.Equal(0UL, first.SampleNumber);
            Assert.True(first.TemperatureValid && first.TiltValid && first.AccelerationValid);
            // The first sample carries all three readings, with the fixed values the device sends.
            Assert.Equal(23.5, first.Temperature);
            Assert.Equal(5.0, first.Tilt_X, 3);
            Assert.Equal(-2.0, first.Tilt_Y, 3);
            Assert.All(cal, s => Assert.Equal(1.0, s.Acceleration_Z, 6));
            Assert.All(cal, s => Assert.InRange(s.Acceleration_X, -0.5, 0.5));
            // Tilt is valid only on every 200th sample (0, 200, 400, ...), so index 200 has it and
            // 201 does not.
            Assert.True(cal[200].TiltValid && !cal[201].TiltValid);

            Thread.Sleep(200);
            var raw = com.GetRawSamples();
            Assert.NotEmpty(raw);
            for (int i = 0; i < raw.Count; i++)
            {
                // GetRawSamples continues the numbering where GetSamples stopped, so the first raw
                // sample is numbered cal.Count. No sample is lost or repeated between the two
                // calls.
                Assert.Equal((ulong)cal.Count + (ulong)i, raw[i].SampleNumber);
                Assert.False(raw[i].Missing);
                // Raw Z holds the same value in every sample, just as calibrated Z is 1.0 in every
                // sample.
                Assert.Equal(49152u, raw[i].Acceleration_Z);
            }
            Assert.True(com.StreamDisable());
        }

        [Fact]
        public void LiveWindowAppendsTheStreamedSamplesToThePlotAndClosingDisconnects()
        {
            // LiveSource opens its own connection by address, separate from com.
            LiveSource source = new LiveSource("127.0.0.2");
            Assert.True(source.Connect());
            GraphWindow window = LiveExample.Open(source);
            window.ClientSize = new Size(1000, 650);
            window.Show();
            var signals = source.Signals.Signals;
            // Pumps the message loop every 10 ms until signal 0 holds 2500 samples or 10 s pass,
            // so the window keeps processing events while the stream fills the signals.
            for (DateTime end = DateTime.Now.AddSeconds(10); signals[0].DataLength < 2500 && DateTime.Now < end; Thread.Sleep(10))
                Application.DoEvents();
            // Ten more pumps let pending UI work finish before the counts are read.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(10); }

            // accel from every sample, tilt from every 200th, temperature from every 2000th
            int n = signals[0].DataLength;
            Assert.True(n >= 2500, "samples: " + n);
            Assert.Equal(n, signals[2].DataLength);
            Assert.Equal(1.0, signals[2].RawData[n - 1].data, 6);
            // Temperature rows sit at samples 0, 2000, 4000 and so on, so their count is n / 2000
            // rounded up. For n = 2500 that is 4499 / 2000 = 2.
            Assert.Equal((n + 1999) / 2000, signals[3].DataLength);
            Assert.Equal(23.5, signals[3].RawData[0].data);
            // Tilt rows come every 200 samples: for n = 2500 that is 2699 / 200 = 13, rows 0 to
            // 2400.
            Assert.Equal((n + 199) / 200, signals[4].DataLength);
            Assert.Equal(5.0, signals[4].RawData[0].data, 3);
            Assert.Equal(-2.0, signals[5].RawData[0].data, 3);
            // After at least 2500 samples, the first FFT queue of the ActiveSignalSet has filled.
            Assert.True(((ActiveSignalSet)source.Signals).FFTQueues[0].IsFull);
            // Renders the plotter into an offscreen bitmap and counts pixels of exactly Color.Red.
            // The assertion message ties these to the Accel X trace, and more than 100 shows it
            // was drawn.
            Bitmap plot = new Bitmap(window.Plotter.Width, window.Plotter.Height);
            using (Graphics g = Graphics.FromImage(plot)) window.Plotter.Render(g);
            int red = 0;
            for (int y = 0; y < plot.Height; y++)
                for (int x = 0; x < plot.Width; x++)
                    if (plot.GetPixel(x, y).ToArgb() == Color.Red.ToArgb()) red++;
            Assert.True(red > 100, "Accel X pixels: " + red);

            // Closing the window must disconnect the LiveSource; nothing else cleans it up.
            window.Close();
            Assert.False(source.Connected);
        }

        [Fact]
        public void SystemUpdateSendsWholeImagesAndRebootReturnsTrue()
        {
            Connected();
            // SystemUpdate reports each image's result on the console. The output is captured in a
            // StringWriter, and the original writer is restored in finally even on failure.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.True(com.SystemUpdate("unused"));
            }
            finally
            {
                Console.SetOut(console);
            }
            // Both images go out in several chunks; the device checks their header CRC32.
            Assert.Equal(new[] { "FirmwareUpdate = True", "SensorFirmwareUpdate = True" },
                output.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
            // DeviceReboot is expected to return true after the update.
            Assert.True(com.DeviceReboot());
        }
    }
}
