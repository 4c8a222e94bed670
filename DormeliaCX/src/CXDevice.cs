using System;
using System.Text;

namespace Dormelia.CX
{
    /// <summary>
    /// Basic CX device class used to describe a generic logical CX device.  A device does not describe
    /// any one particular communications interface, such as USB or serial, meant to embody all aspects of
    /// the CX device.
    /// </summary>
    public class CXDevice
    {
        #region public type CXDevice.enDeviceInterface
        /// <summary>
        /// The interface type supported by a particular CX device.
        /// </summary>
        public enum enDeviceInterface
        {
            /// <summary>
            /// USB interface
            /// </summary>
            USB,
            /// <summary>
            /// Ethernet interface
            /// </summary>
            Ethernet
        }
        #endregion

        #region public property CXDevice.Name
        /// <summary>
        /// The user-defined device name.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            internal set { _Name = value; }
        }
        #endregion

        #region public property CXDevice.Model
        /// <summary>
        /// The model of the device.
        /// </summary>
        public string Model
        {
            // Derived on each read from the proc string, so it always follows ProcString and has
            // no value of its own to keep in sync.
            get { return CXProcNumber.ModelName(_ProcString); }
        }
        #endregion

        #region public property CXDevice.SerialNumber
        /// <summary>
        /// Device serial number as programmed at the factory.
        /// </summary>
        public string SerialNumber
        {
            get { return _SerialNumber; }
            internal set { _SerialNumber = value; }
        }
        #endregion

        #region public property CXDevice.ProcString
        /// <summary>
        /// Proc string as reported by the device.
        /// </summary>
        public string ProcString
        {
            get { return _ProcString; }
            internal set { _ProcString = value; }
        }
        #endregion

        #region public property CXDevice.DeviceInterface
        /// <summary>
        /// Type of interface expected for this device.
        /// </summary>
        public enDeviceInterface DeviceInterface
        {
            get { return _DeviceInterface; }
        }
        #endregion

        #region public property CXDevice.USB_DevicePath
        public string USB_DevicePath
        {
            get { return _USB_DevicePath; }
            // Only a USB device keeps the path. On an Ethernet device the assigned value is
            // dropped and an empty string is stored.
            internal set { _USB_DevicePath = _DeviceInterface == enDeviceInterface.USB ? value : ""; }
        }
        #endregion

        #region public property CXDevice.Ethernet_IPAddress
        public string Ethernet_IPAddress
        {
            get { return _Ethernet_IPAddress; }
            // Only an Ethernet device keeps the address. On a USB device the assigned value is
            // dropped and an empty string is stored.
            internal set { _Ethernet_IPAddress = _DeviceInterface == enDeviceInterface.Ethernet ? value : ""; }
        }
        #endregion

        #region public method CXDevice.ToString
        /// <summary>
        /// Printable version of CXDevice status.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Name               = {0}\n", _Name);
            sb.AppendFormat("Model              = {0}\n", Model);
            sb.AppendFormat("SerialNumber       = {0}\n", _SerialNumber);
            sb.AppendFormat("ProcString         = {0}\n", _ProcString);
            if(_DeviceInterface == enDeviceInterface.USB)
            {
                sb.AppendFormat("DeviceInterface    = USB\n");
                sb.AppendFormat("USB.DevicePath     = {0:X}\n", _USB_DevicePath);
            }
            else
            {
                sb.AppendFormat("DeviceInterface    = Ethernet\n");
                sb.AppendFormat("Ethernet.IPAddress = {0}\n", _Ethernet_IPAddress);
            }

            return sb.ToString();
        }
        #endregion

        #region public method CXDevice.Equals
        /// <summary>
        /// Test equality of two CXDevice objects.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            CXDevice T2 = obj as CXDevice;
            if (T2 == null)
                return false;

            // Strings compare ordinally and case-sensitively. Only the address field of the
            // device's own interface takes part, since the other one is always empty.
            if (_Name != T2._Name)
                return false;
            if (_SerialNumber != T2._SerialNumber)
                return false;
            if (_ProcString != T2._ProcString)
                return false;
            if (_DeviceInterface != T2._DeviceInterface)
                return false;
            if (_DeviceInterface == enDeviceInterface.Ethernet)
            {
                if (_Ethernet_IPAddress != T2._Ethernet_IPAddress)
                    return false;
            }
            else if (_DeviceInterface == enDeviceInterface.USB)
            {
                if (_USB_DevicePath != T2._USB_DevicePath)
                    return false;
            }
            return true;
        }
        #endregion

        #region public method CXDevice.GetHashCode
        public override int GetHashCode()
        {
            // Hashes only on the interface type, so devices that are equal under Equals always
            // share a hash. Any field added here must also be compared in Equals.
            return _DeviceInterface.GetHashCode();
        }
        #endregion

        #region public operator CXDevice.==
        /// <summary>
        /// Test equality of two CXDevice objects.
        /// </summary>
        /// <param name="T1"></param>
        /// <param name="T2"></param>
        /// <returns></returns>
        public static bool operator ==(CXDevice T1, CXDevice T2)
        {
            // ReferenceEquals is used instead of == so this operator does not call itself. Two
            // nulls compare equal; one null compares unequal.
            if (object.ReferenceEquals(T1, T2))
                return true;

            if (object.ReferenceEquals(T1, null) || object.ReferenceEquals(T2, null))
                return false;

            return T1.Equals(T2);
        }
        #endregion

        #region public operator CXDevice.!=
        public static bool operator !=(CXDevice T1, CXDevice T2)
        {
            return !(T1 == T2);
        }
        #endregion
        #region public constructor CXDevice.CXDevice
        /// <summary>
        /// The interface is fixed here and cannot change later. The address setters rely on it to
        /// decide which field they keep.
        /// </summary>
        public CXDevice(enDeviceInterface DevInterface)
        {
            _DeviceInterface = DevInterface;
        }
        #endregion

        #region private fields
        /// <summary>
        /// Fields start empty rather than null, so ToString and Equals see empty text for anything
        /// never assigned.
        /// </summary>
        private string _SerialNumber = "";
        private string _Name = "";
        private string _ProcString = "";
        private enDeviceInterface _DeviceInterface = enDeviceInterface.USB;
        private string _Ethernet_IPAddress = "";
        private string _USB_DevicePath = "";
        #endregion
    }
}
