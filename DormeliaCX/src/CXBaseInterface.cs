/*
 * Defines the contract every CX transport implements (connect, disconnect, send, receive and list
 * devices) and supplies the shared device-discovery helpers. A search string is turned into a
 * key-to-values map by ParseSearchTerms. The transport then scans for candidates and decodes each
 * identity reply with ParseIDScanResponse, and ProcessSearch narrows the candidates by the map.
 * Subclasses hold their own connection state, and the static helpers share none.
 */
using Dormelia.Utils;
using System;
using System.Collections.Generic;
using System.Text;

namespace Dormelia.CX
{
    internal abstract class CXBaseInterface
    {
        #region internal interface IsConnected
        public abstract bool IsConnected();
        #endregion

        #region internal interface Connect
        public abstract void Connect(CXDevice Device);
        #endregion

        #region internal interface Disconnect
        public abstract void Disconnect();
        #endregion

        #region internal interface ListDevices
        public abstract List<CXDevice> ListDevices(string search);
        #endregion

        #region internal interface TransmitFrame
        public abstract int TransmittData(byte[] Data, int count);
        public abstract int TransmittData(byte[] Data);
        #endregion

        #region internal interface ReceiveFrame
        public abstract byte[] ReceiveData();
        public abstract bool ReceiveAvailable();
        #endregion

        /// <summary>
        /// Splits the string on ':' into terms, and each term on '=' into a key and a ';'-separated
        /// value list, trimming and upper-casing both. For example, "model=ab; cd:serial=12" gives
        /// MODEL→[AB, CD] and SERIAL→[12]. Terms that do not split into exactly one non-empty key
        /// and value, such as "x", "x=" or "a=b=c", are dropped. A repeated key appends to the
        /// existing list, and a null string throws from Split.
        /// </summary>
        public static Dictionary<string, List<string>> ParseSearchTerms(string terms)
        {
            Dictionary<string, List<string>> termsDict = new Dictionary<string, List<string>>();
            string[] termStrings = terms.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string term in termStrings)
            {
                string[] kv = term.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (kv.Length == 2)
                {
                    string key = kv[0].Trim().ToUpperInvariant();
                    string[] valueStrings = kv[1].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> termValues = new List<string>();
                    foreach (string value in valueStrings)
                        termValues.Add(value.Trim().ToUpperInvariant());

                    if (termsDict.ContainsKey(key))
                    {
                        termsDict[key].AddRange(termValues);
                    }
                    else
                    {
                        termsDict.Add(key, termValues);
                    }
                }
            }

            return termsDict;
        }

        /// <summary>
        /// Applies the MODEL, SERIAL and PROC filters in turn. A device passes a filter when its
        /// field equals any listed value by exact string comparison, and an absent key lets every
        /// device through. The values arrive upper-cased from ParseSearchTerms and are compared
        /// with the device fields as they are. MODEL is matched against the name CXDevice derives
        /// from its proc string. Afterwards duplicates are removed and devices that
        /// CXProcNumber.Supported rejects are dropped, so the result is always a new list, even
        /// when no key is given.
        /// </summary>
        public static List<CXDevice> ProcessSearch(Dictionary<string, List<string>> st, List<CXDevice> devs)
        {
            List<CXDevice> Devices = devs;

            List<CXDevice> filtered = new List<CXDevice>();
            if (st.ContainsKey("MODEL"))
            {
                foreach (CXDevice d in Devices)
                    foreach (string searchModel in st["MODEL"])
                        if (d.Model == searchModel)
                        {
                            filtered.Add(d);
                            break;
                        }
            }
            else
            {
                filtered = Devices;
            }

            Devices = filtered;
            filtered = new List<CXDevice>();
            if (st.ContainsKey("SERIAL"))
            {
                foreach (CXDevice d in Devices)
                    foreach (string searchSerial in st["SERIAL"])
                        if (d.SerialNumber == searchSerial)
                        {
                            filtered.Add(d);
                            break;
                        }
            }
            else
            {
                filtered = Devices;
            }

            Devices = filtered;
            filtered = new List<CXDevice>();
            if (st.ContainsKey("PROC"))
            {
                foreach (CXDevice d in Devices)
                    foreach (string searchProc in st["PROC"])
                        if (d.ProcString == searchProc)
                        {
                            filtered.Add(d);
                            break;
                        }
            }
            else
            {
                filtered = Devices;
            }

            // remove duplicates
            Devices = filtered;
            // Contains uses CXDevice.Equals, which compares name, serial, proc string, interface
            // and that interface's address, so a device reported more than once keeps only its
            // first entry.
            filtered = new List<CXDevice>();
            foreach (CXDevice d in Devices)
            {
                if (filtered.Contains(d))
                    continue;
                filtered.Add(d);
            }

            // test that the processor string is in our list
            Devices = filtered;
            filtered = new List<CXDevice>();
            foreach (CXDevice d in Devices)
            {
                if (CXProcNumber.Supported(d.ProcString))
                {
                    filtered.Add(d);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Renders each key as one line such as "MODEL == AB;CD;" for debug output, in the
        /// dictionary's enumeration order.
        /// </summary>
        public static string SearchTermsToString(Dictionary<string, List<string>> st)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> kv in st)
            {
                sb.AppendFormat("{0} == ", kv.Key);
                foreach (string v in kv.Value)
                {
                    sb.AppendFormat("{0};", v);
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Validates a raw identity reply and decodes it into a CXDevice of the given interface,
        /// returning null on any mismatch. The header is three 16-bit words: the CRC at offset 0,
        /// the total length at 2 and the command at 4. The length must equal resplen, the CRC
        /// covers everything from offset 2 to the end, and the command must be 1. The 80-byte body
        /// from offset 6 holds the proc string (32 bytes), serial number (16) and name (32), in
        /// that order.
        /// </summary>
        internal static CXDevice ParseIDScanResponse(byte[] resp, int resplen, CXDevice.enDeviceInterface DevInterface)
        {
            // Six bytes is the smallest reply that can hold the three header words read below.
            if (resplen < (2+2+2))
                return null; // no id

            // length
            ushort plen = PacketDecoder.ExtractU16(resp, 2);
            if (plen != resplen)
                return null; // invalid length

            // checksum
            if (CRC16.ComputeCRC16(resp, 2, plen - 2) != PacketDecoder.ExtractU16(resp, 0))
                return null; // invalid crc

            // command
            if (PacketDecoder.ExtractU16(resp, 4) != 1)
                return null; // invalid command response

            // extract device attributes
            //     see OSBRD-1259
            //       processor: 32 bytes: space/null padded
            //       serial num: 16 bytes: zero padded
            //       device name: 32 bytes: space/null padded
            PacketDecoder pd = new PacketDecoder();
            // A false return from SetData ends decoding with null before any field is read.
            if (!pd.SetData(resp, 6, 80))
                return null;

            CXDevice DevInfo = new CXDevice(DevInterface);
            DevInfo.ProcString = pd.Extract_String(32);
            DevInfo.SerialNumber = pd.Extract_String(16);
            DevInfo.Name = pd.Extract_String(32);

            return DevInfo;
        }
    }
}
