/*
 * Provides one transport-neutral entry point that forwards each call to a CXEthernet or CXUSB
 * chosen at connect time. The connected flag, not the inner transport, decides whether transmit
 * and receive calls are allowed; while it is false they throw CXException. ListDevices instead
 * creates fresh transport objects for each scan and merges their results, leaving any current
 * connection untouched.
 */
using Dormelia.Utils;
using System;
using System.Collections.Generic;

namespace Dormelia.CX
{
    internal class CXInterface : CXBaseInterface
    {
        #region private fields
        /// <summary>
        /// Replaced on every Connect and set to null by Disconnect; every use outside Connect is
        /// guarded by the connected flag.
        /// </summary>
        CXBaseInterface Device = new CXEthernet();
        #endregion

        #region private fields
        bool connected = false;
        #endregion

        #region public method IsConnected
        public override bool IsConnected()
        {
            return connected;
        }
        #endregion

        #region public method Connect
        public override void Connect(CXDevice dev)
        {
            if (dev == null)
                throw new CXException("CXInterface.Connect: No device specified.");

            if (connected)
                throw new CXException("CXInterface.Connect: Device already connected.");

            // Any enum value other than Ethernet or USB is rejected before a transport is created.
            if (dev.DeviceInterface == CXDevice.enDeviceInterface.Ethernet)
            {
                Device = new CXEthernet();
            }
            else if (dev.DeviceInterface == CXDevice.enDeviceInterface.USB)
            {
                Device = new CXUSB();
            }
            else
            {
                throw new CXException("CXInterface.Connect: Unsupported device type.");
            }

            // Neither transport overrides ToString, so this logs the chosen type's name.
            SRDebug.DebugPrint(1, "Device = {0}", Device.ToString());

            try
            {
                // The flag is set before connecting so that the Disconnect in the catch block
                // tears down the half-opened transport and clears Device. The caller then receives
                // a CXException carrying the original message.
                connected = true;
                Device.Connect(dev);
            }
            catch (Exception ex)
            {
                Disconnect();
                throw new CXException("CXInterface.Connect: Could not connect to device, {0}.", ex.Message);
            }

        }
        /// <summary>
        /// Connects straight to a USB device path without a CXDevice, following the same flag and
        /// cleanup order as the overload above.
        /// </summary>
        internal void Connect(string DevicePath)
        {
            
            if (connected)
                throw new CXException("CXInterface.Connect: Device already connected.");

            Device = new CXUSB();

            SRDebug.DebugPrint(1, "Device = {0}", Device.ToString());

            try
            {
                connected = true;
                ((CXUSB)Device).Connect(DevicePath);
            }
            catch (Exception ex)
            {
                Disconnect();
                throw new CXException("CXInterface.Connect: Could not connect to device, {0}.", ex.Message);
            }
            
        }
        #endregion

        #region public method Disconnect
        /// <summary>
        /// Disconnect from the current CX device.
        /// </summary>
        public override void Disconnect()
        {
            // A second call, or a call before any Connect, does nothing.
            if (connected)
            {
                Device.Disconnect();
                connected = false;
                Device = null;
            }
        }
        #endregion

        public override int TransmittData(byte[] Data)
        {
            return TransmittData(Data, Data.Length);
        }
        public override int TransmittData(byte[] Data, int count)
        {
            if (!connected)
                throw new CXException("CXInterface.TransmittData: Device not connected.");

            return Device.TransmittData(Data, count);
        }

        public override byte[] ReceiveData()
        {
            if (!connected)
                throw new CXException("CXInterface.ReceiveData: Device not connected.");

            return Device.ReceiveData();
        }

        public override bool ReceiveAvailable()
        {
            if (!connected)
                throw new CXException("CXInterface.ReceiveData: Device not connected.");

            return Device.ReceiveAvailable();
        }

        #region public method CXInterface.ListDevices
        public override List<CXDevice> ListDevices(string search)
        {
            List<CXDevice> Devices = new List<CXDevice>();
            Dictionary<String, List<string>> st = CXBaseInterface.ParseSearchTerms(search);
            SRDebug.DebugPrint(1, CXBaseInterface.SearchTermsToString(st));

            // INTERFACE values arrive upper-cased, so they are compared with USB and ETHERNET, and
            // any other value is ignored. The full search string is passed down, so each transport
            // re-parses it and applies the MODEL, SERIAL and PROC filters itself. Results are
            // appended in the order the values are listed, with no deduplication across
            // interfaces.
            if (st.ContainsKey("INTERFACE"))
            {
                foreach (string intf in st["INTERFACE"])
                {
                    if (intf == CXDevice.enDeviceInterface.USB.ToString().ToUpperInvariant())
                    {
                        Devices.AddRange(new CXUSB().ListDevices(search));
                    }
                    else if (intf == CXDevice.enDeviceInterface.Ethernet.ToString().ToUpperInvariant())
                    {
                        Devices.AddRange(new CXEthernet().ListDevices(search));
                    }
                }
            }
            else
            {
                // Without INTERFACE both transports are scanned, Ethernet first.
                Devices.AddRange(new CXEthernet().ListDevices(search));
                Devices.AddRange(new CXUSB().ListDevices(search));
            }
            return Devices;
        }
        #endregion
    }
}
