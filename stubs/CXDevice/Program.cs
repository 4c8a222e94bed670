// STAND-IN for the CX sensor device: starts CXDeviceStandIn on one loopback address and runs
// until the process is stopped.
using System;
using System.Net;
using System.Threading;

namespace Dormelia.Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.2");
            if (!IPAddress.IsLoopback(address))
            {
                Console.Error.WriteLine("usage: CXDevice [LOOPBACK-ADDRESS]  (default 127.0.0.2)");
                return 2;
            }
            CXDeviceStandIn device = new CXDeviceStandIn(address);
            device.Start();
            Console.WriteLine("CX device stand-in on {0}:{1} (UDP and TCP); search INTERFACE=ETHERNET:ETHERNET.IPADDRESS={0}", address, CXDeviceStandIn.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
