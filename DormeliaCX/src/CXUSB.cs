/*
 * Implements the CX transport over USB. Connection and data transfer go through one CXUSBAsync.
 * Discovery opens each path listed by CXWinUsb, issues a vendor control read and decodes the reply
 * with the shared ParseIDScanResponse. Devices found this way carry their USB path, which Connect
 * later hands to the async layer, and ProcessSearch applies the search filters to the scanned
 * devices.
 */
using Dormelia.Utils;
using Dormelia.WinUSB;
using System;
using System.Collections.Generic;

namespace Dormelia.CX
{
    internal class CXUSB : CXBaseInterface
    {
        #region private field CXUSB.cx
        /// <summary>
        /// Unlike the Ethernet transport, this instance is kept for the object's lifetime and
        /// reconnected in place.
        /// </summary>
        private CXUSBAsync cx = new CXUSBAsync();
        #endregion

        #region public method CXUSB.IsConnected
        /// <summary>
        /// Check whether the CX is connected.
        /// </summary>
        /// <returns></returns>
        public override bool IsConnected()
        {
            return cx.IsConnected();
        }
        #endregion

        #region public method CXUSB.Connect
        /// <summary>
        /// Connect to a CX device.
        /// </summary>
        public override void Connect(CXDevice Device)
        {
            // CXDevice sets USB_DevicePath only for USB devices, so any other interface is
            // rejected up front.
            if (Device == null || Device.DeviceInterface != CXDevice.enDeviceInterface.USB)
                throw new CXException("CXUSB.Connect: Not a USB device.");

            if (IsConnected())
                throw new CXException("CXUSB.Connect: Device already connected.");

            // On failure the async object is disconnected before the exception reaches the caller.
            try
            {
                cx.Connect(Device.USB_DevicePath);
            }
            catch (Exception ex)
            {
                cx.Disconnect();
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// Connects by raw path, skipping the CXDevice interface check; CXInterface.Connect(string)
        /// calls this.
        /// </summary>
        internal void Connect(string DevicePath)
        {
            if (IsConnected())
                throw new CXException("CXUSB.Connect: Device already connected.");

            try
            {
                cx.Connect(DevicePath);
            }
            catch (Exception ex)
            {
                cx.Disconnect();
                throw ex;
            }
        }

        #region public method CXUSB.Disconnect
        /// <summary>
        /// Disconnect from the CX.
        /// </summary>
        public override void Disconnect()
        {
            cx.Disconnect();
        }
        #endregion

        #region public method CXUSB.ListDevices()
        /// <summary>
        /// List all attached devices supported.
        /// </summary>
        /// <returns></returns>
        public override List<CXDevice> ListDevices(string search)
        {
            List<CXDevice> Devices = new List<CXDevice>();
            Dictionary<String, List<string>> st = CXBaseInterface.ParseSearchTerms(search);
            // Every path is probed even when the search would narrow the result, because filtering
            // needs the identity each device reports.
            List<String> usbPaths = CXWinUsb.ListDevices();

            SRDebug.DebugPrint(1, CXBaseInterface.SearchTermsToString(st));

            foreach (string usbPath in usbPaths)
            {
                CXDevice dev = ScanDevice(usbPath);
                if (dev != null)
                    Devices.Add(dev);
            }

            // process user search terms
            return CXBaseInterface.ProcessSearch(st, Devices);
        }
        #endregion

        #region public method CXUSB.Transmit
        /// <summary>
        /// Transmit a user command to the device.
        /// </summary>
        /// <returns></returns>
        public override int TransmittData(byte[] Data)
        {
            return TransmittData(Data, Data.Length);
        }
        #endregion
        #region public method CXUSB.TransmitData
        public override int TransmittData(byte[] Data, int count)
        {

            return cx.TransmittData(Data, count);
        }
        #endregion

        #region public method CXUSB.Receive
        /// <summary>
        /// Receive data from the device.
        /// </summary>
        /// <returns></returns>
        public override byte[] ReceiveData()
        {
            return cx.ReceiveData();
        }
        #endregion

        #region public method CXUSB.ReceiveAvailable
        public override bool ReceiveAvailable()
        {
            return cx.ReceiveAvailable() > 0;
        }
        #endregion

        #region private method CXUSB.ScanDevice
        /// <summary>
        /// Opens a temporary CXWinUsb handle on the path, reads the identity block with vendor
        /// request 2 to the device (value and index 0), and decodes it. An empty reply, or one that
        /// ParseIDScanResponse rejects, gives null. A CXException from the USB layer also gives
        /// null, while any other exception is rethrown as CXException, which aborts the whole
        /// ListDevices call. The finally block disconnects the temporary handle on every path,
        /// including the successful return.
        /// </summary>
        private CXDevice ScanDevice(string DevicePath)
        {
            CXWinUsb usb = new CXWinUsb();

            SRDebug.DebugPrint(1, "Scan device: {0}", DevicePath);

            try
            {
                usb.Connect(DevicePath);

                byte[] resp = usb.ControlRead(CXWinUsb.ControlType.Vendor, CXWinUsb.ControlRecipient.Device, 2, 0x0000, 0x0000);
                SRDebug.DebugDumpHex(2, "Scan device:", resp);
                if (resp.Length != 0)
                {
                    CXDevice DevInfo = ParseIDScanResponse(resp, resp.Length, CXDevice.enDeviceInterface.USB);
                    if (DevInfo != null)
                    {
                        // The path is recorded so that Connect can reopen the same device later.
                        DevInfo.USB_DevicePath = DevicePath;
                        return DevInfo;
                    }
                }
            }
            catch (CXException)
            {
                return null;   // not a device supported by this lib
            }
            catch (Exception ex)
            {
                throw new CXException("CXUSB.ScanDevice: Could not scan device, {0}.", ex.Message);
            }
            finally
            {
                usb.Disconnect();
            }

            return null;
        }
        #endregion
    }
}
