/*
 * Runs one CX session from start to end. It lists the devices that match an Ethernet search
 * string, connects to the first, and prints the reply to each query command. Then it enables
 * streaming, waits a second, collects the samples and disables streaming. The finally block
 * disconnects even when a query throws, and the exception still reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Dormelia.CX;

namespace Example
{
    /// <summary>Finds the CX device at an address over Ethernet, queries it and streams for one second.</summary>
    static class DeviceExample
    {
        public static void Run(string address)
        {
            string search = "INTERFACE=ETHERNET:ETHERNET.IPADDRESS=" + address;
            CXCom com = new CXCom();
            List<CXDevice> devices = com.ListDevices(search);
            Console.WriteLine("Found {0} device(s) with {1}", devices.Count, search);
            // With no match it returns before connecting, so there is nothing to disconnect.
            if (devices.Count == 0) return;

            com.Connect(devices[0]);
            try
            {
                Console.Write("Identify:\n{0}", com.Identify());
                com.Ping(Encoding.ASCII.GetBytes("ping from the example"));
                Console.WriteLine("Ping with data: echoed");
                Console.WriteLine("Name: {0}", com.GetDeviceName());
                Console.Write("Status:\n{0}", com.GetDeviceStatus());
                Console.Write("Configuration:\n{0}", com.GetDeviceConfiguration());
                Console.Write("Sensor information:\n{0}", com.GetSensorInformation());
                Console.Write("Manufacture information:\n{0}", com.GetManufactureInfo());
                Console.WriteLine("Calibration date: {0}", com.GetCalibrationDate());

                com.StreamEnable();
                Thread.Sleep(1000);
                // Read while streaming is still enabled, after the one-second wait.
                List<CXCom.Sample> samples = com.GetSamples();
                com.StreamDisable();
                Console.WriteLine("Streamed 1 s: {0} calibrated samples", samples.Count);
                // Prints at most the first three samples, or fewer if the list is shorter.
                for (int i = 0; i < Math.Min(3, samples.Count); i++)
                    Console.Write("{0}", samples[i]);
            }
            finally
            {
                com.Disconnect();
            }
        }
    }
}
