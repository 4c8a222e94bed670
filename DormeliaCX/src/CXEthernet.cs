/*
 * Implements the CX transport over IP. Connection and data transfer are delegated to a
 * CXEthernetAsync on port 1234, while discovery is done here over UDP. ListDevices builds a list
 * of target endpoints from the search terms, either explicit addresses or per-adapter broadcast
 * addresses. ScanDevices sends a scan frame to each target and collects replies for about a
 * second, and the shared ProcessSearch then filters the result. Connect refuses a second
 * connection while IsConnected reports true.
 */
using Dormelia.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Dormelia.CX
{
    /// <summary>
    /// CX device class for Ethernet interface.
    /// </summary>
    internal class CXEthernet : CXBaseInterface
    {
        #region private fields
        /// <summary>
        /// Replaced with a fresh instance on every Connect; the initial instance only serves
        /// IsConnected and Disconnect calls made before the first connection.
        /// </summary>
        private CXEthernetAsync cx = new CXEthernetAsync();
        #endregion

        #region public method CXEthernet.IsConnected
        /// <summary>
        /// Check whether the CX is connected.
        /// </summary>
        /// <returns></returns>
        public override bool IsConnected()
        {
            return cx.IsConnected();
        }
        #endregion

        #region public method CXEthernet.Connect
        /// <summary>
        /// Connect specified CX device.
        /// </summary>
        public override void Connect(CXDevice Device)
        {
            // Only Ethernet devices can carry an address here, because CXDevice blanks
            // Ethernet_IPAddress for any other interface.
            if (Device == null || Device.DeviceInterface != CXDevice.enDeviceInterface.Ethernet)
                throw new CXException("CXEthernet.Connect: Not an ethernet device.");

            if (IsConnected())
                throw new CXException("CXEthernet.Connect: Device already connected.");

            try
            {
                // Each connection gets a new CXEthernetAsync. A malformed Ethernet_IPAddress makes
                // IPAddress.Parse throw inside this try, so it takes the same cleanup path as a
                // failed connect: the new object is disconnected and the exception goes to the
                // caller.
                cx = new CXEthernetAsync();
                cx.Connect(new IPEndPoint(IPAddress.Parse(Device.Ethernet_IPAddress), 1234));
            }
            catch (Exception ex)
            {
                cx.Disconnect();
                throw ex;
            }
        }
        #endregion

        #region public method CXEthernet.Disconnect
        /// <summary>
        /// Disconnect from the CX.
        /// </summary>
        public override void Disconnect()
        {
            cx.Disconnect();
        }
        #endregion

        #region public method CXEthernet.TransmittData
        /// <summary>
        /// Transmit a user command to the device.
        /// </summary>
        /// <returns></returns>
        public override int TransmittData(byte[] Data)
        {
            // Sends the whole array; a null Data throws on Data.Length before reaching the async
            // layer.
            return TransmittData(Data, Data.Length);
        }
        #endregion
        #region public method CXEthernet.TransmittData
        public override int TransmittData(byte[] Data, int count)
        {
            return cx.TransmittData(Data, count);
        }
        #endregion

        #region public method CXEthernet.ReceiveData
        /// <summary>
        /// Receive data from the device.
        /// </summary>
        /// <returns></returns>
        public override byte[] ReceiveData()
        {
            return cx.ReceiveData();
        }
        #endregion
        #region public method CXEthernet.ReceiveAvailable
        public override bool ReceiveAvailable()
        {
            // The async layer returns a pending count; this reduces it to whether that count is
            // above zero.
            return cx.ReceiveAvailable() > 0;
        }
        #endregion

        #region public method CXEthernet.ListDevices
        /// <summary>
        /// Chooses scan targets from the ETHERNET.IPADDRESS key, which is the enum name upper-cased
        /// to match the upper-cased keys from ParseSearchTerms. Each AUTO value adds the broadcast
        /// targets, each parseable address adds that single host, and any other value is skipped
        /// silently. With no such key, broadcast is used. If the key is present but every value is
        /// invalid, no frame is sent and the result is empty. MODEL, SERIAL and PROC are applied
        /// afterwards by ProcessSearch.
        /// </summary>
        public override List<CXDevice> ListDevices(string search)
        {
            Dictionary<String, List<string>> st = CXBaseInterface.ParseSearchTerms(search);
            SRDebug.DebugPrint(1, CXBaseInterface.SearchTermsToString(st));

            List<IPEndPoint> addrs = new List<IPEndPoint>();
            if (st.ContainsKey(CXDevice.enDeviceInterface.Ethernet.ToString().ToUpperInvariant() + ".IPADDRESS"))
            {

                foreach (string addrString in st[CXDevice.enDeviceInterface.Ethernet.ToString().ToUpperInvariant() + ".IPADDRESS"])
                {
                    // Values were upper-cased during parsing, so "auto" in any letter case reaches
                    // this branch.
                    if (addrString == "AUTO")
                    {
                        addrs.AddRange(GetDirectBroadcastAddresses(1234));
                    }
                    else if (IsAddressValid(addrString))
                    {
                        addrs.Add(new IPEndPoint(IPAddress.Parse(addrString), 1234));
                    }
                }
            }
            else
            {
                addrs.AddRange(GetDirectBroadcastAddresses(1234));
            }

            // scan the address space specified, parse out the responses
            List<CXDevice> Devices = ScanDevices(addrs);

            // process user search terms
            return CXBaseInterface.ProcessSearch(st, Devices);
        }
        #endregion

        #region private method CXEthernet.IsAddressValid
        private bool IsAddressValid(string addrString)
        {
            IPAddress addr;
            return IPAddress.TryParse(addrString, out addr);
        }
        #endregion

        #region private method CXEthernet.GetDirectBroadcastAddresses
        private static List<IPEndPoint> GetDirectBroadcastAddresses(int port)
        {
            IPAddress[] addrs = GetDirectBroadcastAddresses();
            List<IPEndPoint> addrRet = new List<IPEndPoint>();
            foreach (IPAddress addr in addrs)
            {
                addrRet.Add(new IPEndPoint(addr, port));
            }

            return addrRet;
        }
        #endregion
        #region private method CXEthernet.GetDirectBroadcastAddresses
        private static IPAddress[] GetDirectBroadcastAddresses()
        {
            // Only PlatformID.Unix takes the single-address path; every other platform value
            // enumerates the network adapters.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return GetDirectBroadcastAddresses_Unix();
            else
                return GetDirectBroadcastAddresses_Win32();
        }
        #endregion

        #region private method CXEthernet.GetDirectBroadcastAddresses_Unix
        private static IPAddress[] GetDirectBroadcastAddresses_Unix()
        {
            IPAddress[] IPAddrRet = { IPAddress.Broadcast };
            return IPAddrRet;
        }
        #endregion
        #region private method CXEthernet.GetDirectBroadcastAddresses_Win32
        /// <summary>
        /// Computes a directed broadcast address for each IPv4 unicast address on every adapter
        /// that is up. Entries are keyed by their text form, so two adapters on the same subnet
        /// yield one entry.
        /// </summary>
        private static IPAddress[] GetDirectBroadcastAddresses_Win32()
        {
            IDictionary<string, IPAddress> addrDict = new Dictionary<string, IPAddress>();
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface n in interfaces)
            {
                if (n.OperationalStatus != OperationalStatus.Up)
                    continue;

                IPInterfaceProperties props = n.GetIPProperties();
                if (props != null)
                {
                    foreach (UnicastIPAddressInformation a in props.UnicastAddresses)
                    {
                        if (a.IPv4Mask == null || a.Address == null)
                            continue;

                        byte[] ipAddressBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            ipAddressBytes[i] = (byte)(a.Address.GetAddressBytes()[i] | (a.IPv4Mask.GetAddressBytes()[i] ^ 0xff));
                        }

                        IPAddress ia = new IPAddress(ipAddressBytes);
                        if (!(ia.Equals(IPAddress.Broadcast) || addrDict.ContainsKey(ia.ToString())))
                        {
                            addrDict.Add(ia.ToString(), ia);
                        }
                    }

                }
            }

            // The result can be empty, for instance when no adapter is up, in which case
            // ListDevices sends nothing.
            IPAddress[] addrArr = new IPAddress[addrDict.Count];
            addrDict.Values.CopyTo(addrArr, 0);

            return addrArr;
        }
        #endregion

        #region private method CXEthernet.ScanDevices
        /// <summary>
        /// Sends a scan frame to each endpoint from one UDP socket bound to port 1234 on all local
        /// addresses, then collects replies for roughly one second. Each reply that
        /// ParseIDScanResponse accepts becomes a device whose IP address is taken from the sender.
        /// A failure to create or bind the socket is logged and the list gathered so far, possibly
        /// empty, is returned. The socket is closed in every case.
        /// </summary>
        private List<CXDevice> ScanDevices(List<IPEndPoint> addrs)
        {
            // One receive buffer is reused for every reply; the byte count returned by ReceiveFrom
            // bounds what is parsed.
            byte[] buffer = new byte[2000];
            List<CXDevice> Devices = new List<CXDevice>();
            EndPoint recvEp = new IPEndPoint(IPAddress.Broadcast, 1234);

            SRDebug.DebugPrint(1, "Scan Devices");

            CXFramer.CommandFrame cf = new CXFramer.CommandFrame();
            // The scan frame carries command 0, and replies are accepted only with command 1 in
            // ParseIDScanResponse.
            cf.Command = 0;

            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.ReceiveTimeout = 3000;
                socket.EnableBroadcast = true;
                // Binding the fixed port makes replies addressed to port 1234 arrive on this
                // socket; if the port cannot be bound, Bind throws and the outer catch returns an
                // empty list.
                socket.Bind(new IPEndPoint(IPAddress.Any, 1234));

                foreach (IPEndPoint e in addrs)
                {
                    // A failed send to one endpoint is logged, and the remaining endpoints are
                    // still tried.
                    try
                    {
                        SRDebug.DebugPrint(1, "Scan address: {0}", e.ToString());
                        byte[] encBuffer = CXFramer.CXFrameEncoder.EncodeFrame(cf);
                        socket.SendTo(encBuffer, e);
                    }
                    catch (Exception ex)
                    {
                        SRDebug.DebugPrint(1, "CXEthernet.ScanDevices: Could not send scan to request to device, {0}.", ex.Message);
                    }
                }

                DateTime dtStart = DateTime.Now;
                // Polls rather than blocks: ReceiveFrom is called only when data is waiting, and
                // otherwise the loop sleeps 100 ms. Elapsed time is checked after each pass, so
                // the wait ends shortly after one second and later replies are not read.
                while (true)
                {
                    if (socket.Available > 0)
                    {
                        try
                        {
                            int n = socket.ReceiveFrom(buffer, ref recvEp);
                            CXDevice d = ParseIDScanResponse(buffer, n, CXDevice.enDeviceInterface.Ethernet);
                            if (d != null)
                            {
                                // The sender's address becomes the device's address for later
                                // Connect calls. A device that replies more than once is added
                                // once per reply until ProcessSearch removes the duplicates.
                                d.Ethernet_IPAddress = ((IPEndPoint)recvEp).Address.ToString();
                                Devices.Add(d);
                            }
                        }
                        catch (Exception ex)
                        {
                            SRDebug.DebugPrint(1, "CXEthernet.ScanDevices: Could not receive scan request from device, {0}.", ex.Message);
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }

                    TimeSpan ts = DateTime.Now - dtStart;
                    if (ts.TotalSeconds > 1)
                        break;
                }
            }
            catch (Exception ex)
            {
                SRDebug.DebugPrint(1, "CXEthernet.ScanDevices: Could not scan device, {0}.", ex.Message);
            }
            finally
            {
                if (socket != null)
                    socket.Close();
            }

            return Devices;
        }
        #endregion
    }
}
