/*
 * Provides a sensor-device client on top of CXBaseCom. It builds request payloads and decodes
 * version-1 replies for login, streaming, status, network configuration, naming, passwords,
 * scratchpad and calibration memory, and firmware updates, and sends each one through the
 * inherited SendCommand with one of the command codes below. Streaming frames are queued into a
 * shared RawSampleParser, which rebuilds packets from bytes, checks them, fills gaps and stamps
 * sample numbers and times. DeviceCalibration then turns each RawSample into a calibrated Sample.
 * The calibration text is read from device memory, checked with a CRC, parsed and cached, and the
 * parser is reset before streaming starts so numbering restarts with each stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Dormelia.Utils;
using IO = System.IO;

namespace Dormelia.CX
{
    public class CXCom : CXBaseCom
    {
        /// <summary>
        /// Command codes passed as the first argument to SendCommand. Each request method below
        /// names one of them. Reads and writes of the same resource use different codes, while
        /// StreamEnable and StreamDisable share one code and differ only in the Enable flag of the
        /// payload.
        /// </summary>
        private const UInt16 CMD_LOGIN = 3;
        private const UInt16 CMD_STREAMENABLE = 33;
        private const UInt16 CMD_GETDEVICESTATUS = 32;
        private const UInt16 CMD_SETSCRATCHPAD = 28;
        private const UInt16 CMD_SETCONFIGURATION = 24;
        private const UInt16 CMD_GETCONFIGURATION = 25;
        private const UInt16 CMD_REBOOT = 35;
        private const UInt16 CMD_GETSCRATCHPAD = 29;
        private const UInt16 CMD_SENSORFIRMWAREUPDATE = 31;
        private const UInt16 CMD_GETCALIBRATION = 27;
        private const UInt16 CMD_GETSENSORINFORMATION = 34;
        private const UInt16 CMD_GETMANUFACTUREINFO = 37;
        private const UInt16 CMD_SETNAME = 21;
        private const UInt16 CMD_GETNAME = 22;
        private const UInt16 CMD_SETPASSWORD = 23;
        private const UInt16 CMD_FIRMWAREUPDATE = 30;
        /// <summary>
        /// The public user choices map one-to-one onto LoginCommand.LoginUser values, so Login
        /// casts straight across. SetPassword casts the same values to
        /// PasswordCommand.PasswordUserID, where User and Admin have the same numbers, 1 and 2.
        /// Guest and Core cannot be chosen through this enum.
        /// </summary>
        public enum LoginUserID
        {
            User = LoginCommand.LoginUser.User,
            Admin = LoginCommand.LoginUser.Admin
        }
        /// <summary>
        /// The reply byte is cast to this enum without a range check, so a device value outside
        /// 0..2 comes back as an unnamed LoginStatus value rather than an exception.
        /// </summary>
        public enum LoginStatus
        {
            Ok = 0,
            Busy = 1, Denied = 2
        }
        /// <summary>
        /// Encode-only request for the login code. The payload is the version byte 1, then the user
        /// byte, then the fixed password field. Logout reuses this class with Guest and an empty
        /// password.
        /// </summary>
        internal class LoginCommand : CommandBase
        {
            public string Password { get { return _Password; } set { _Password = value; } }
            public LoginUser UserID
            {
                get { return _UserID; }
                set { _UserID = value; }
            }

            /// <summary>
            /// Asterisks stand in for the password, so logging a command never shows its secret,
            /// whatever its length.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Password = {0}\n", "********");
                sb.AppendFormat("UserID   = {0}\n", _UserID.ToString());

                return sb.ToString();
            }

            /// <summary>
            /// Only the device decodes this request. Calling PacketDecode on it always throws.
            /// </summary>
            internal override int PacketDecode(byte[] data, int idx)
            {
                throw new CXException("LoginCommand.PacketDecode: Packet decoding not supported.");
            }

            internal override byte[] PacketEncode()
            {
                PacketEncoder pe = new PacketEncoder();
                pe.Add((byte)1);
                pe.Add((byte)_UserID);
                // The password goes into a fixed 64-byte field.
                pe.Add(_Password, 64);

                return pe.ToArray();
            }

            /// <summary>
            /// The numeric values are the exact byte written by PacketEncode. Guest (0) is what
            /// Logout sends, and Core (3) is reachable only from internal callers that build a
            /// LoginCommand directly.
            /// </summary>
            public enum LoginUser
            {
                Guest = 0,
                User = 1,
                Admin = 2,
                Core = 3
            }
            /// <summary>
            /// A new command starts as Guest with an empty password, the same state that Logout
            /// sets explicitly.
            /// </summary>
            private string _Password = "";
            private LoginUser _UserID = LoginUser.Guest;
        }

        /// <summary>
        /// Two-byte reply to the login code: a format version that must be 1, then the status byte.
        /// </summary>
        internal class LoginResponse : CommandBase
        {
            public LoginStatus Status { get { return _Status; } set { _Status = value; } }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Status = {0}\n", _Status.ToString());

                return sb.ToString();
            }

            /// <summary>
            /// Returns 2, the number of bytes consumed from data starting at idx. Any version other
            /// than 1 throws before Status is touched.
            /// </summary>
            internal override int PacketDecode(byte[] data, int idx)
            {
                PacketDecoder p = new PacketDecoder();

                if (!p.SetData(data, idx, 2))
                    throw new CXException("LoginResponse.PacketDecode: Invalid packet data length.");

                byte ver = p.Extract_U8();
                if (ver != 1)
                    throw new CXException("LoginResponse.PacketDecode: Unsupported packet format.");

                _Status = (LoginStatus)p.Extract_U8();

                return 2;
            }

            internal override byte[] PacketEncode()
            {
                throw new CXException("LoginResponse.PacketEncode: Packet encoding not supported.");
            }

            /// <summary>
            /// Until PacketDecode succeeds, Status reads as Denied.
            /// </summary>
            private LoginStatus _Status = LoginStatus.Denied;
        }

        /// <summary>
        /// Encode-only request shared by StreamEnable and StreamDisable. The payload is the version
        /// byte 1, the Enable flag and the Mode byte. Disable leaves Mode at Normal, which is still
        /// sent.
        /// </summary>
        internal class StreamEnableCommand : CommandBase
        {
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Enable = {0}\n", Enable);
                sb.AppendFormat("Mode   = {0}\n", Mode.ToString());

                return sb.ToString();
            }

            internal override int PacketDecode(byte[] data, int idx)
            {
                throw new CXException("StreamEnableCommand.PacketDecode: Packet decoding not supported.");
            }

            internal override byte[] PacketEncode()
            {
                PacketEncoder pe = new PacketEncoder();
                pe.Add((byte)1);
                pe.Add(Enable);
                pe.Add((byte)Mode);

                return pe.ToArray();
            }

            public bool Enable = false;
            public SampleMode Mode = SampleMode.Normal;
            /// <summary>
            /// The value is written as a single byte by PacketEncode. StreamEnable() without
            /// arguments uses Normal, while the internal overload can request either self-test
            /// mode.
            /// </summary>
            public enum SampleMode
            {
                Normal = 0,
                SelfTest1 = 1,
                SelfTest2 = 2
            }
        }

        /// <summary>
        /// Generic two-byte acknowledgement decoded for most set-style commands (stream, scratchpad
        /// writes, configuration, reboot, name, password, firmware). Result comes from the byte
        /// after the version byte.
        /// </summary>
        internal class BoolResponse : CommandBase
        {
            public bool Result { get { return _Result; } set { _Result = value; } }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Result = {0}\n", _Result);

                return sb.ToString();
            }

            /// <summary>
            /// As with LoginResponse, exactly two bytes are consumed, and a version other than 1
            /// throws.
            /// </summary>
            internal override int PacketDecode(byte[] data, int idx)
            {
                PacketDecoder p = new PacketDecoder();

                if (!p.SetData(data, idx, 2))
                    throw new CXException("BoolResponse.PacketDecode: Invalid packet data length.");

                byte ver = p.Extract_U8();
                if (ver != 1)
                    throw new CXException("BoolResponse.PacketDecode: Unsupported packet format.");

                _Result = p.Extract_Bool();

                return 2;
            }

            internal override byte[] PacketEncode()
            {
                throw new CXException("BoolResponse.PacketEncode: Packet encoding not supported.");
            }

            private bool _Result = false;
        }
        /// <summary>
        /// Holds the calibration date and up to one acceleration and one tilt calibrator.
        /// ParseCalibration fills them from text, and CalibrateSample applies them.
        /// GetDeviceCalibration caches one instance and reuses it for every GetSamples call, so
        /// calibrator state such as the rebuilt alignment matrix carries over from call to call.
        /// </summary>
        internal class DeviceCalibration
        {
            public string CalibrationDate
            {
                get { return CalDate; }
            }
            /// <summary>
            /// Shown whenever the text has no Date key. It is reset to this value on each parse
            /// that lacks one.
            /// </summary>
            private string CalDate = StringFormatting.DateTimeString(DateTime.MinValue);
            /// <summary>
            /// A null calibrator means that quantity is left uncalibrated: CalibrateSample skips it
            /// and the Sample keeps 0.
            /// </summary>
            private SampleCalibrate AccelCal = null;
            private SampleCalibrate TiltCal = null;

            private enum CalTypes
            {
                Static = 0,
                CalPoint6 = 1
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                return sb.ToString();
            }
            /// <summary>
            /// Parses "key = value" lines, ignoring blank lines. Any line without exactly one '='
            /// fails the parse, and so does a duplicate key. "Calibration" is required and lists
            /// Accel and/or Tilt. Unknown entries in that list are ignored. A listed type that does
            /// not parse fails the whole call.
            /// </summary>
            public bool ParseCalibration(string Cal)
            {
                IO.StringReader sr = new IO.StringReader(Cal);
                // The default string comparer is used, so keys are case-sensitive: "accel.count"
                // does not match "Accel.Count".
                Dictionary<string, string> dic = new Dictionary<string, string>();

                // Cleared first, so a failed or partial parse leaves no calibration from an
                // earlier call.
                AccelCal = null;
                TiltCal = null;

                string s;
                // ReadLine returns null at the end of the text. An empty Cal string therefore
                // yields no entries and fails later on the missing "Calibration" key.
                while ((s = sr.ReadLine()) != null)
                {
                    if (s.Trim() == "") continue;

                    string[] ks = StringFormatting.SplitNTrim('=', s);
                    if (ks.Length != 2) return false;
                    if (dic.ContainsKey(ks[0])) return false;

                    dic.Add(ks[0], ks[1]);
                }

                // The date is stored as the raw value text, without being parsed or checked.
                if (dic.ContainsKey("Date")) 
                    CalDate = dic["Date"];
                else
                    CalDate = StringFormatting.DateTimeString(DateTime.MinValue);

                if (!dic.ContainsKey("Calibration")) return false;

                // For example, "Calibration = Accel, Tilt" runs both parsers, while "Calibration =
                // Tilt" runs only ParseTilt and leaves AccelCal null. Matching is exact and
                // case-sensitive, so "accel" is ignored.
                string[] Cals = StringFormatting.SplitNTrim(',', dic["Calibration"]);

                bool DoAccel = false;
                bool DoTilt = false;
                foreach (string c in Cals)
                {
                    if (c == "Accel") DoAccel = true;
                    else if (c == "Tilt") DoTilt = true;
                }
                // Acceleration is parsed before tilt. If it fails, the method returns before tilt
                // is tried, so TiltCal stays null from the clearing above.
                if (DoAccel)
                {
                    if (!ParseAccel(dic)) return false;
                }
                if (DoTilt)
                {
                    if (!ParseTilt(dic)) return false;
                }

                return true;
            }

            /// <summary>
            /// Entries are numbered from 1 to Accel.Count. A missing or non-numeric count fails. A
            /// count of 0 or less skips both loops, leaves cal null and so also fails.
            /// </summary>
            private bool ParseAccel(Dictionary<string, string> keys)
            {
                int Count;

                if (!SampleCalibrate.GetValue_int(keys, "Accel.Count", out Count)) return false;

                SampleCalibrate cal = null;
                int j = 0;
                int i = 0;

                // CalPoint is preferred, and the lowest-numbered CalPoint entry wins. Static is
                // used only if no CalPoint exists. A missing Type key for any entry scanned fails
                // the parse.
                for (i = 0; i < Count; i++)
                {
                    j = i + 1;
                    string key = string.Format("Accel.{0}.Type", j);
                    if (!keys.ContainsKey(key))
                        return false;

                    if (keys[key] == "CalPoint")
                    {
                        cal = new AccelCalibrate_CalPoint();
                        break;
                    }
                }
                // This pass runs only when the first found no CalPoint entry, because the loop
                // condition tests cal == null before the first iteration. For example, with types
                // "Other" at 1 and "Static" at 2, the first pass scans both and the second picks
                // entry 2.
                for (i = 0; i < Count && cal == null; i++)
                {
                    j = i + 1;
                    string key = string.Format("Accel.{0}.Type", j);
                    if (!keys.ContainsKey(key))
                        return false;

                    if (keys[key] == "Static")
                    {
                        cal = new AccelCalibrate_Static();
                        break;
                    }
                }
                // Reached when no scanned entry has Type CalPoint or Static, for example when
                // every entry has an unknown type.
                if (cal == null) return false;

                // j is the 1-based index of the chosen entry. It is left over from the loop that
                // found it.
                if (!cal.Parse(keys, j)) return false;

                // Assigned only after the chosen calibrator parsed successfully, so on any failure
                // AccelCal keeps the null set at the start of ParseCalibration.
                AccelCal = cal;

                return true;
            }

            /// <summary>
            /// Mirrors ParseAccel key for key with the "Tilt." prefix and the tilt calibrator
            /// classes. It uses the same CalPoint-first choice and the same 1-based index.
            /// </summary>
            private bool ParseTilt(Dictionary<string, string> keys)
            {
                int Count;

                if (!SampleCalibrate.GetValue_int(keys, "Tilt.Count", out Count)) return false;

                SampleCalibrate cal = null;
                int j = 0;
                int i = 0;

                for (i = 0; i < Count; i++)
                {
                    j = i + 1;
                    string key = string.Format("Tilt.{0}.Type", j);
                    if (!keys.ContainsKey(key))
                        return false;

                    if (keys[key] == "CalPoint")
                    {
                        cal = new TiltCalibrate_CalPoint();
                        break;
                    }
                }
                for (i = 0; i < Count && cal == null; i++)
                {
                    j = i + 1;
                    string key = string.Format("Tilt.{0}.Type", j);
                    if (!keys.ContainsKey(key))
                        return false;

                    if (keys[key] == "Static")
                    {
                        cal = new TiltCalibrate_Static();
                        break;
                    }
                }
                if (cal == null) return false;

                // j holds the 1-based index left by whichever loop made the choice, just as in
                // ParseAccel.
                if (!cal.Parse(keys, j)) return false;

                TiltCal = cal;

                return true;
            }

            /// <summary>
            /// Copies the bookkeeping fields and runs each calibrator only when its data is valid.
            /// When no calibrator is configured, the calibrated values stay 0 while their Valid
            /// flags are still copied.
            /// </summary>
            internal Sample CalibrateSample(RawSample RSample)
            {
                Sample s = new Sample();

                s._SampleNumber = RSample._SampleNumber;
                s._TimeStamp = RSample._TimeStamp;

                // Gap-filled samples created by RawSampleParser carry Missing = true, and that
                // flag surfaces here as Reconstructed.
                s._Reconstructed = RSample.Missing;

                s._AccelerationValid = RSample._AccelerationValid;
                if (RSample._AccelerationValid)
                {
                    if (AccelCal != null)
                        AccelCal.Calibrate(RSample, s);
                }

                // The Valid flag is copied even when no tilt calibrator exists. A caller can then
                // see TiltValid true with Tilt_X and Tilt_Y still 0.
                s._TiltValid = RSample._TiltValid;
                if (RSample.TiltValid)
                {
                    if (TiltCal != null)
                        TiltCal.Calibrate(RSample, s);
                }

                // Temperature is copied unchanged and is never calibrated. The tilt and
                // acceleration calibrators read it from the raw sample for their own temperature
                // compensation.
                s._TemperatureValid = RSample._TemperatureValid;
                s._Temperature = RSample._Temperature;

                return s;
            }
        }
        /// <summary>
        /// Base for the four calibrators. Parse reads the keys for one numbered entry, and
        /// Calibrate writes into the Sample's fields. The static helpers share the key lookup and
        /// number parsing.
        /// </summary>
        internal abstract class SampleCalibrate
        {
            public abstract bool Parse(Dictionary<string, string> keys, int index);
            public abstract void Calibrate(RawSample RawData, Sample CalData);

            /// <summary>
            /// Int32.TryParse without a culture argument uses the current culture's integer rules.
            /// A missing key leaves value at 0 and returns false.
            /// </summary>
            public static bool GetValue_int(Dictionary<string, string> keys, string key, out int value)
            {
                value = 0;
                if (!keys.ContainsKey(key)) return false;

                return Int32.TryParse(keys[key], out value);
            }

            /// <summary>
            /// Invariant culture is used, so "." is always the decimal point and "," is accepted as
            /// a thousands separator. For example, "1,234.5" gives 1234.5 on any machine.
            /// </summary>
            public static bool GetValue_double(Dictionary<string, string> keys, string key, out double value)
            {
                value = 0.0;
                if (!keys.ContainsKey(key)) return false;

                return Double.TryParse(keys[key], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
            }

            /// <summary>
            /// Parses a comma list of numbers. A missing key or any unparsable item gives an empty
            /// array and false.
            /// </summary>
            public static bool GetValue_double(Dictionary<string, string> keys, string key, out double[] value)
            {
                if (!keys.ContainsKey(key))
                {
                    value = new double[0];
                    return false;
                }

                // The value is split on commas first, so a list item can never carry a thousands
                // separator. For example, "1,000" becomes two items, 1 and 0, not one thousand.
                string[] Values = StringFormatting.SplitNTrim(',', keys[key]);
                double[] Vals = new double[Values.Length];

                for (int i = 0; i < Vals.Length; i++)
                {
                    if (!Double.TryParse(Values[i], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out Vals[i]))
                    {
                        value = new double[0];
                        return false;
                    }
                }

                value = Vals;
                return true;
            }

        }
        // Calibration Point Class
        // Assume segmented linear function for the calibration curve
        internal class AccelCalibrate_CalPoint : SampleCalibrate
        {
            /// <summary>
            /// A straight line y = Slope·x + Offset. In this class x is always a temperature and y
            /// one calibration reading at that temperature.
            /// </summary>
            private class SlopeOffset
            {
                public void SetHorizLine(double y)
                {
                    Slope = 0.0;
                    Offset = y;
                }
                /// <summary>
                /// For example, points (25, 100) and (45, 110) give a slope of 10 / 20 = 0.5 and an
                /// offset of 100 − 12.5 = 87.5, so ComputeY(35) returns 105. Two points at the same
                /// temperature divide by zero, giving an infinite or NaN slope.
                /// </summary>
                public void SetLine(double x1, double y1, double x2, double y2)
                {
                    Slope = (y2 - y1) / (x2 - x1);
                    Offset = y1 - (Slope * x1);
                }
                public double ComputeY(double X)
                {
                    // y = mx + b
                    return (Slope * X + Offset);
                }

                public double Slope = 0.0;
                public double Offset = 0.0;

                public override string ToString()
                {
                    StringBuilder sb = new StringBuilder();

                    sb.AppendFormat("Slope  = {0}\n", Slope);
                    sb.AppendFormat("Offset = {0}\n", Offset);

                    return sb.ToString();
                }

            }
            /// <summary>
            /// One temperature segment: 36 lines, one per component of each of the 12 face readings
            /// (6 faces × 2 readings × 3 axes), plus the start Temperature that GetCalData compares
            /// against when choosing a segment.
            /// </summary>
            private class CalSegment
            {
                public double Temperature = 25;

                public SlopeOffset XP1_X = new SlopeOffset(); 
                public SlopeOffset XP1_Y = new SlopeOffset(); 
                public SlopeOffset XP1_Z = new SlopeOffset(); 
                public SlopeOffset XP2_X = new SlopeOffset();
                public SlopeOffset XP2_Y = new SlopeOffset();
                public SlopeOffset XP2_Z = new SlopeOffset();
                public SlopeOffset XM1_X = new SlopeOffset();
                public SlopeOffset XM1_Y = new SlopeOffset();
                public SlopeOffset XM1_Z = new SlopeOffset();
                public SlopeOffset XM2_X = new SlopeOffset();
                public SlopeOffset XM2_Y = new SlopeOffset();
                public SlopeOffset XM2_Z = new SlopeOffset();
                public SlopeOffset YP1_X = new SlopeOffset();
                public SlopeOffset YP1_Y = new SlopeOffset();
                public SlopeOffset YP1_Z = new SlopeOffset();
                public SlopeOffset YP2_X = new SlopeOffset();
                public SlopeOffset YP2_Y = new SlopeOffset();
                public SlopeOffset YP2_Z = new SlopeOffset();
                public SlopeOffset YM1_X = new SlopeOffset();
                public SlopeOffset YM1_Y = new SlopeOffset();
                public SlopeOffset YM1_Z = new SlopeOffset();
                public SlopeOffset YM2_X = new SlopeOffset();
                public SlopeOffset YM2_Y = new SlopeOffset();
                public SlopeOffset YM2_Z = new SlopeOffset();
                public SlopeOffset ZP1_X = new SlopeOffset();
                public SlopeOffset ZP1_Y = new SlopeOffset();
                public SlopeOffset ZP1_Z = new SlopeOffset();
                public SlopeOffset ZP2_X = new SlopeOffset();
                public SlopeOffset ZP2_Y = new SlopeOffset();
                public SlopeOffset ZP2_Z = new SlopeOffset();
                public SlopeOffset ZM1_X = new SlopeOffset();
                public SlopeOffset ZM1_Y = new SlopeOffset();
                public SlopeOffset ZM1_Z = new SlopeOffset();
                public SlopeOffset ZM2_X = new SlopeOffset();
                public SlopeOffset ZM2_Y = new SlopeOffset();
                public SlopeOffset ZM2_Z = new SlopeOffset();

                /// <summary>
                /// Each coefficient becomes a constant, for segments that lie outside the measured
                /// temperature range.
                /// </summary>
                public void SetParameters(double Temp, caldata d)
                {
                    Temperature = Temp;

                    XP1_X.SetHorizLine(d.XP1_X);
                    XP1_Y.SetHorizLine(d.XP1_Y);
                    XP1_Z.SetHorizLine(d.XP1_Z);
                    XP2_X.SetHorizLine(d.XP2_X);
                    XP2_Y.SetHorizLine(d.XP2_Y);
                    XP2_Z.SetHorizLine(d.XP2_Z);
                    XM1_X.SetHorizLine(d.XM1_X);
                    XM1_Y.SetHorizLine(d.XM1_Y);
                    XM1_Z.SetHorizLine(d.XM1_Z);
                    XM2_X.SetHorizLine(d.XM2_X);
                    XM2_Y.SetHorizLine(d.XM2_Y);
                    XM2_Z.SetHorizLine(d.XM2_Z);
                    YP1_X.SetHorizLine(d.YP1_X);
                    YP1_Y.SetHorizLine(d.YP1_Y);
                    YP1_Z.SetHorizLine(d.YP1_Z);
                    YP2_X.SetHorizLine(d.YP2_X);
                    YP2_Y.SetHorizLine(d.YP2_Y);
                    YP2_Z.SetHorizLine(d.YP2_Z);
                    YM1_X.SetHorizLine(d.YM1_X);
                    YM1_Y.SetHorizLine(d.YM1_Y);
                    YM1_Z.SetHorizLine(d.YM1_Z);
                    YM2_X.SetHorizLine(d.YM2_X);
                    YM2_Y.SetHorizLine(d.YM2_Y);
                    YM2_Z.SetHorizLine(d.YM2_Z);
                    ZP1_X.SetHorizLine(d.ZP1_X);
                    ZP1_Y.SetHorizLine(d.ZP1_Y);
                    ZP1_Z.SetHorizLine(d.ZP1_Z);
                    ZP2_X.SetHorizLine(d.ZP2_X);
                    ZP2_Y.SetHorizLine(d.ZP2_Y);
                    ZP2_Z.SetHorizLine(d.ZP2_Z);
                    ZM1_X.SetHorizLine(d.ZM1_X);
                    ZM1_Y.SetHorizLine(d.ZM1_Y);
                    ZM1_Z.SetHorizLine(d.ZM1_Z);
                    ZM2_X.SetHorizLine(d.ZM2_X);
                    ZM2_Y.SetHorizLine(d.ZM2_Y);
                    ZM2_Z.SetHorizLine(d.ZM2_Z);
                }
                /// <summary>
                /// Each coefficient becomes a line in temperature through the two calibration
                /// points. The segment starts at d1's temperature.
                /// </summary>
                public void SetParameters(caldata d1, caldata d2)
                {
                    Temperature = d1.Temperature;

                    XP1_X.SetLine(d1.Temperature, d1.XP1_X, d2.Temperature, d2.XP1_X);
                    XP1_Y.SetLine(d1.Temperature, d1.XP1_Y, d2.Temperature, d2.XP1_Y);
                    XP1_Z.SetLine(d1.Temperature, d1.XP1_Z, d2.Temperature, d2.XP1_Z);
                    XP2_X.SetLine(d1.Temperature, d1.XP2_X, d2.Temperature, d2.XP2_X);
                    XP2_Y.SetLine(d1.Temperature, d1.XP2_Y, d2.Temperature, d2.XP2_Y);
                    XP2_Z.SetLine(d1.Temperature, d1.XP2_Z, d2.Temperature, d2.XP2_Z);
                    XM1_X.SetLine(d1.Temperature, d1.XM1_X, d2.Temperature, d2.XM1_X);
                    XM1_Y.SetLine(d1.Temperature, d1.XM1_Y, d2.Temperature, d2.XM1_Y);
                    XM1_Z.SetLine(d1.Temperature, d1.XM1_Z, d2.Temperature, d2.XM1_Z);
                    XM2_X.SetLine(d1.Temperature, d1.XM2_X, d2.Temperature, d2.XM2_X);
                    XM2_Y.SetLine(d1.Temperature, d1.XM2_Y, d2.Temperature, d2.XM2_Y);
                    XM2_Z.SetLine(d1.Temperature, d1.XM2_Z, d2.Temperature, d2.XM2_Z);
                    YP1_X.SetLine(d1.Temperature, d1.YP1_X, d2.Temperature, d2.YP1_X);
                    YP1_Y.SetLine(d1.Temperature, d1.YP1_Y, d2.Temperature, d2.YP1_Y);
                    YP1_Z.SetLine(d1.Temperature, d1.YP1_Z, d2.Temperature, d2.YP1_Z);
                    YP2_X.SetLine(d1.Temperature, d1.YP2_X, d2.Temperature, d2.YP2_X);
                    YP2_Y.SetLine(d1.Temperature, d1.YP2_Y, d2.Temperature, d2.YP2_Y);
                    YP2_Z.SetLine(d1.Temperature, d1.YP2_Z, d2.Temperature, d2.YP2_Z);
                    YM1_X.SetLine(d1.Temperature, d1.YM1_X, d2.Temperature, d2.YM1_X);
                    YM1_Y.SetLine(d1.Temperature, d1.YM1_Y, d2.Temperature, d2.YM1_Y);
                    YM1_Z.SetLine(d1.Temperature, d1.YM1_Z, d2.Temperature, d2.YM1_Z);
                    YM2_X.SetLine(d1.Temperature, d1.YM2_X, d2.Temperature, d2.YM2_X);
                    YM2_Y.SetLine(d1.Temperature, d1.YM2_Y, d2.Temperature, d2.YM2_Y);
                    YM2_Z.SetLine(d1.Temperature, d1.YM2_Z, d2.Temperature, d2.YM2_Z);
                    ZP1_X.SetLine(d1.Temperature, d1.ZP1_X, d2.Temperature, d2.ZP1_X);
                    ZP1_Y.SetLine(d1.Temperature, d1.ZP1_Y, d2.Temperature, d2.ZP1_Y);
                    ZP1_Z.SetLine(d1.Temperature, d1.ZP1_Z, d2.Temperature, d2.ZP1_Z);
                    ZP2_X.SetLine(d1.Temperature, d1.ZP2_X, d2.Temperature, d2.ZP2_X);
                    ZP2_Y.SetLine(d1.Temperature, d1.ZP2_Y, d2.Temperature, d2.ZP2_Y);
                    ZP2_Z.SetLine(d1.Temperature, d1.ZP2_Z, d2.Temperature, d2.ZP2_Z);
                    ZM1_X.SetLine(d1.Temperature, d1.ZM1_X, d2.Temperature, d2.ZM1_X);
                    ZM1_Y.SetLine(d1.Temperature, d1.ZM1_Y, d2.Temperature, d2.ZM1_Y);
                    ZM1_Z.SetLine(d1.Temperature, d1.ZM1_Z, d2.Temperature, d2.ZM1_Z);
                    ZM2_X.SetLine(d1.Temperature, d1.ZM2_X, d2.Temperature, d2.ZM2_X);
                    ZM2_Y.SetLine(d1.Temperature, d1.ZM2_Y, d2.Temperature, d2.ZM2_Y);
                    ZM2_Z.SetLine(d1.Temperature, d1.ZM2_Z, d2.Temperature, d2.ZM2_Z);
                }
                /// <summary>
                /// Evaluates every line at Temp to rebuild a full caldata point. Inside a two-point
                /// segment this interpolates linearly, and in a flat end segment it returns that
                /// end point's readings unchanged.
                /// </summary>
                public caldata GetCalData(double Temp)
                {
                    caldata cal = new caldata();

                    cal.Temperature = Temp;

                    cal.XP1_X = XP1_X.ComputeY(Temp);
                    cal.XP1_Y = XP1_Y.ComputeY(Temp);
                    cal.XP1_Z = XP1_Z.ComputeY(Temp);
                    cal.XP2_X = XP2_X.ComputeY(Temp);
                    cal.XP2_Y = XP2_Y.ComputeY(Temp);
                    cal.XP2_Z = XP2_Z.ComputeY(Temp);
                    cal.XM1_X = XM1_X.ComputeY(Temp);
                    cal.XM1_Y = XM1_Y.ComputeY(Temp);
                    cal.XM1_Z = XM1_Z.ComputeY(Temp);
                    cal.XM2_X = XM2_X.ComputeY(Temp);
                    cal.XM2_Y = XM2_Y.ComputeY(Temp);
                    cal.XM2_Z = XM2_Z.ComputeY(Temp);
                    cal.YP1_X = YP1_X.ComputeY(Temp);
                    cal.YP1_Y = YP1_Y.ComputeY(Temp);
                    cal.YP1_Z = YP1_Z.ComputeY(Temp);
                    cal.YP2_X = YP2_X.ComputeY(Temp);
                    cal.YP2_Y = YP2_Y.ComputeY(Temp);
                    cal.YP2_Z = YP2_Z.ComputeY(Temp);
                    cal.YM1_X = YM1_X.ComputeY(Temp);
                    cal.YM1_Y = YM1_Y.ComputeY(Temp);
                    cal.YM1_Z = YM1_Z.ComputeY(Temp);
                    cal.YM2_X = YM2_X.ComputeY(Temp);
                    cal.YM2_Y = YM2_Y.ComputeY(Temp);
                    cal.YM2_Z = YM2_Z.ComputeY(Temp);
                    cal.ZP1_X = ZP1_X.ComputeY(Temp);
                    cal.ZP1_Y = ZP1_Y.ComputeY(Temp);
                    cal.ZP1_Z = ZP1_Z.ComputeY(Temp);
                    cal.ZP2_X = ZP2_X.ComputeY(Temp);
                    cal.ZP2_Y = ZP2_Y.ComputeY(Temp);
                    cal.ZP2_Z = ZP2_Z.ComputeY(Temp);
                    cal.ZM1_X = ZM1_X.ComputeY(Temp);
                    cal.ZM1_Y = ZM1_Y.ComputeY(Temp);
                    cal.ZM1_Z = ZM1_Z.ComputeY(Temp);
                    cal.ZM2_X = ZM2_X.ComputeY(Temp);
                    cal.ZM2_Y = ZM2_Y.ComputeY(Temp);
                    cal.ZM2_Z = ZM2_Z.ComputeY(Temp);

                    return cal;

                }

                public override string ToString()
                {
                    StringBuilder sb = new StringBuilder();

                    sb.AppendFormat("Temperature = {0}\n", Temperature);
                    sb.AppendFormat("XP1_X:\n{0}", XP1_X.ToString());
                    sb.AppendFormat("XP1_Y:\n{0}", XP1_Y.ToString());
                    sb.AppendFormat("XP1_Z:\n{0}", XP1_Z.ToString());
                    sb.AppendFormat("XP2_X:\n{0}", XP2_X.ToString());
                    sb.AppendFormat("XP2_Y:\n{0}", XP2_Y.ToString());
                    sb.AppendFormat("XP2_Z:\n{0}", XP2_Z.ToString());
                    sb.AppendFormat("XM1_X:\n{0}", XM1_X.ToString());
                    sb.AppendFormat("XM1_Y:\n{0}", XM1_Y.ToString());
                    sb.AppendFormat("XM1_Z:\n{0}", XM1_Z.ToString());
                    sb.AppendFormat("XM2_X:\n{0}", XM2_X.ToString());
                    sb.AppendFormat("XM2_Y:\n{0}", XM2_Y.ToString());
                    sb.AppendFormat("XM2_Z:\n{0}", XM2_Z.ToString());
                    sb.AppendFormat("YP1_X:\n{0}", YP1_X.ToString());
                    sb.AppendFormat("YP1_Y:\n{0}", YP1_Y.ToString());
                    sb.AppendFormat("YP1_Z:\n{0}", YP1_Z.ToString());
                    sb.AppendFormat("YP2_X:\n{0}", YP2_X.ToString());
                    sb.AppendFormat("YP2_Y:\n{0}", YP2_Y.ToString());
                    sb.AppendFormat("YP2_Z:\n{0}", YP2_Z.ToString());
                    sb.AppendFormat("YM1_X:\n{0}", YM1_X.ToString());
                    sb.AppendFormat("YM1_Y:\n{0}", YM1_Y.ToString());
                    sb.AppendFormat("YM1_Z:\n{0}", YM1_Z.ToString());
                    sb.AppendFormat("YM2_X:\n{0}", YM2_X.ToString());
                    sb.AppendFormat("YM2_Y:\n{0}", YM2_Y.ToString());
                    sb.AppendFormat("YM2_Z:\n{0}", YM2_Z.ToString());
                    sb.AppendFormat("ZP1_X:\n{0}", ZP1_X.ToString());
                    sb.AppendFormat("ZP1_Y:\n{0}", ZP1_Y.ToString());
                    sb.AppendFormat("ZP1_Z:\n{0}", ZP1_Z.ToString());
                    sb.AppendFormat("ZP2_X:\n{0}", ZP2_X.ToString());
                    sb.AppendFormat("ZP2_Y:\n{0}", ZP2_Y.ToString());
                    sb.AppendFormat("ZP2_Z:\n{0}", ZP2_Z.ToString());
                    sb.AppendFormat("ZM1_X:\n{0}", ZM1_X.ToString());
                    sb.AppendFormat("ZM1_Y:\n{0}", ZM1_Y.ToString());
                    sb.AppendFormat("ZM1_Z:\n{0}", ZM1_Z.ToString());
                    sb.AppendFormat("ZM2_X:\n{0}", ZM2_X.ToString());
                    sb.AppendFormat("ZM2_Y:\n{0}", ZM2_Y.ToString());
                    sb.AppendFormat("ZM2_Z:\n{0}", ZM2_Z.ToString());

                    return sb.ToString();
                }
            }
            /// <summary>
            /// One calibration point: the temperature and twelve X/Y/Z readings, two for each face.
            /// P stands for the plus side and M for the minus side of each axis, and 1/2 for the
            /// two repeated readings.
            /// </summary>
            private class caldata
            {
                public double Temperature = 25;		// Temperature 
                public double XP1_X = 0;		// Positive X Vector
                public double XP1_Y = 0;
                public double XP1_Z = 0;
                public double XP2_X = 0;
                public double XP2_Y = 0;
                public double XP2_Z = 0;
                public double XM1_X = 0;		// Negative X Vector
                public double XM1_Y = 0;
                public double XM1_Z = 0;
                public double XM2_X = 0;
                public double XM2_Y = 0;
                public double XM2_Z = 0;
                public double YP1_X = 0;		// Positive Y Vector
                public double YP1_Y = 0;
                public double YP1_Z = 0;
                public double YP2_X = 0;
                public double YP2_Y = 0;
                public double YP2_Z = 0;
                public double YM1_X = 0;		// Negative Y Vector
                public double YM1_Y = 0;
                public double YM1_Z = 0;
                public double YM2_X = 0;
                public double YM2_Y = 0;
                public double YM2_Z = 0;
                public double ZP1_X = 0;		// Positive Z Vector
                public double ZP1_Y = 0;
                public double ZP1_Z = 0;
                public double ZP2_X = 0;
                public double ZP2_Y = 0;
                public double ZP2_Z = 0;
                public double ZM1_X = 0;		// Negative Z Vector
                public double ZM1_Y = 0;
                public double ZM1_Z = 0;
                public double ZM2_X = 0;
                public double ZM2_Y = 0;
                public double ZM2_Z = 0;
                public override string ToString()
                {
                    StringBuilder sb = new StringBuilder();

                    sb.AppendFormat("Temperature = {0}\n", Temperature);
                    sb.AppendFormat("XP1_X = {0}\n", XP1_X);
                    sb.AppendFormat("XP1_Y = {0}\n", XP1_Y);
                    sb.AppendFormat("XP1_Z = {0}\n", XP1_Z);
                    sb.AppendFormat("XP2_X = {0}\n", XP2_X);
                    sb.AppendFormat("XP2_Y = {0}\n", XP2_Y);
                    sb.AppendFormat("XP2_Z = {0}\n", XP2_Z);
                    sb.AppendFormat("XM1_X = {0}\n", XM1_X);
                    sb.AppendFormat("XM1_Y = {0}\n", XM1_Y);
                    sb.AppendFormat("XM1_Z = {0}\n", XM1_Z);
                    sb.AppendFormat("XM2_X = {0}\n", XM2_X);
                    sb.AppendFormat("XM2_Y = {0}\n", XM2_Y);
                    sb.AppendFormat("XM2_Z = {0}\n", XM2_Z);
                    sb.AppendFormat("YP1_X = {0}\n", YP1_X);
                    sb.AppendFormat("YP1_Y = {0}\n", YP1_Y);
                    sb.AppendFormat("YP1_Z = {0}\n", YP1_Z);
                    sb.AppendFormat("YP2_X = {0}\n", YP2_X);
                    sb.AppendFormat("YP2_Y = {0}\n", YP2_Y);
                    sb.AppendFormat("YP2_Z = {0}\n", YP2_Z);
                    sb.AppendFormat("YM1_X = {0}\n", YM1_X);
                    sb.AppendFormat("YM1_Y = {0}\n", YM1_Y);
                    sb.AppendFormat("YM1_Z = {0}\n", YM1_Z);
                    sb.AppendFormat("YM2_X = {0}\n", YM2_X);
                    sb.AppendFormat("YM2_Y = {0}\n", YM2_Y);
                    sb.AppendFormat("YM2_Z = {0}\n", YM2_Z);
                    sb.AppendFormat("ZP1_X = {0}\n", ZP1_X);
                    sb.AppendFormat("ZP1_Y = {0}\n", ZP1_Y);
                    sb.AppendFormat("ZP1_Z = {0}\n", ZP1_Z);
                    sb.AppendFormat("ZP2_X = {0}\n", ZP2_X);
                    sb.AppendFormat("ZP2_Y = {0}\n", ZP2_Y);
                    sb.AppendFormat("ZP2_Z = {0}\n", ZP2_Z);
                    sb.AppendFormat("ZM1_X = {0}\n", ZM1_X);
                    sb.AppendFormat("ZM1_Y = {0}\n", ZM1_Y);
                    sb.AppendFormat("ZM1_Z = {0}\n", ZM1_Z);
                    sb.AppendFormat("ZM2_X = {0}\n", ZM2_X);
                    sb.AppendFormat("ZM2_Y = {0}\n", ZM2_Y);
                    sb.AppendFormat("ZM2_Z = {0}\n", ZM2_Z);

                    return sb.ToString();
                }
            }

            /// <summary>
            /// The alignment matrix B, the inverse of the normalized face-direction matrix, plus
            /// per-axis offset and slope. valid stays false until the first BuildMatrix, and
            /// Calibrate uses it to build the matrix on demand.
            /// </summary>
            private class AlignMatrix
            {
                public bool valid = false;

                private double B11 = 0.0;
                private double B12 = 0.0;
                private double B13 = 0.0;
                private double B21 = 0.0;
                private double B22 = 0.0;
                private double B23 = 0.0;
                private double B31 = 0.0;
                private double B32 = 0.0;
                private double B33 = 0.0;

                private double XOffset = 0.0;
                private double YOffset = 0.0;
                private double ZOffset = 0.0;
                private double XSlope = 0.0;
                private double YSlope = 0.0;
                private double ZSlope = 0.0;


                /// <summary>
                /// Averages the two readings for each face. It then forms the column vectors Plus
                /// minus Minus for each axis, normalizes and inverts the resulting 3×3 matrix by
                /// cofactors, and finally takes the offset and half-span of each aligned axis. For
                /// example, if aligned X+ is 3 and X- is -1, the offset is 1 and the slope is 2, so
                /// a raw 3 maps to (3 - 1) / 2 = 1.
                /// </summary>
                public void BuildMatrix(caldata cal)
                {
                    // The two readings of each face are averaged. For example, XP1_X = 1000 and
                    // XP2_X = 1002 give X1X = 1001.
                    double X1X = (cal.XP1_X + cal.XP2_X) / 2.0;
                    double X1Y = (cal.XP1_Y + cal.XP2_Y) / 2.0;
                    double X1Z = (cal.XP1_Z + cal.XP2_Z) / 2.0;
                    double X2X = (cal.XM1_X + cal.XM2_X) / 2.0;
                    double X2Y = (cal.XM1_Y + cal.XM2_Y) / 2.0;
                    double X2Z = (cal.XM1_Z + cal.XM2_Z) / 2.0;

                    double Y1X = (cal.YP1_X + cal.YP2_X) / 2.0;
                    double Y1Y = (cal.YP1_Y + cal.YP2_Y) / 2.0;
                    double Y1Z = (cal.YP1_Z + cal.YP2_Z) / 2.0;
                    double Y2X = (cal.YM1_X + cal.YM2_X) / 2.0;
                    double Y2Y = (cal.YM1_Y + cal.YM2_Y) / 2.0;
                    double Y2Z = (cal.YM1_Z + cal.YM2_Z) / 2.0;

                    double Z1X = (cal.ZP1_X + cal.ZP2_X) / 2.0;
                    double Z1Y = (cal.ZP1_Y + cal.ZP2_Y) / 2.0;
                    double Z1Z = (cal.ZP1_Z + cal.ZP2_Z) / 2.0;
                    double Z2X = (cal.ZM1_X + cal.ZM2_X) / 2.0;
                    double Z2Y = (cal.ZM1_Y + cal.ZM2_Y) / 2.0;
                    double Z2Z = (cal.ZM1_Z + cal.ZM2_Z) / 2.0;

                    // The plus-minus difference for each axis cancels the common zero offset and
                    // leaves the direction in which that axis responds in raw coordinates.
                    double Vx = X1X - X2X;
                    double Vy = X1Y - X2Y;
                    double Vz = X1Z - X2Z;
                    double Vtx = Y1X - Y2X;
                    double Vty = Y1Y - Y2Y;
                    double Vtz = Y1Z - Y2Z;
                    double Tx = Z1X - Z2X;
                    double Ty = Z1Y - Z2Y;
                    double Tz = Z1Z - Z2Z;

                    // Each magnitude is taken across one row (the X, Y or Z component of all three
                    // face vectors), and each row is divided by its own magnitude. A zero row
                    // gives NaN.
                    double Vm = Math.Sqrt(Vx * Vx + Vtx * Vtx + Tx * Tx);
                    double Vtm = Math.Sqrt(Vy * Vy + Vty * Vty + Ty * Ty);
                    double Tm = Math.Sqrt(Vz * Vz + Vtz * Vtz + Tz * Tz);

                    double Va = Math.Acos(Vx / Vm);
                    double Vta = Math.Acos(Vty / Vtm);
                    double Ta = Math.Acos(Tz / Tm);

                    // These nine values are the normalized matrix. Each group of three below
                    // shares a divisor (Vm, Vtm or Tm) from the magnitudes above.
                    double V = (Vx / Vm);
                    double Vt = (Vtx / Vm);
                    double T = (Tx / Vm);

                    double V_ = (Vy / Vtm);
                    double Vt_ = (Vty / Vtm);
                    double T_ = (Ty / Vtm);

                    double V__ = (Vz / Tm);
                    double Vt__ = (Vtz / Tm);
                    double T__ = (Tz / Tm);

                    // Determinant of the normalized matrix. If it is zero, every B coefficient
                    // becomes infinite or NaN.
                    double Det = (V * Vt_ * T__
                                    + Vt * T_ * V__
                                    + V_ * Vt__ * T
                                    - T * Vt_ * V__
                                    - V * T_ * Vt__
                                    - V_ * Vt * T__);

                    // Each B is a 2×2 cofactor of the normalized matrix divided by Det, which
                    // together form its inverse. When each face vector points purely along its own
                    // axis, the normalized matrix is the identity, Det is 1, and B comes out as
                    // the identity, leaving raw data unrotated.
                    B11 = (Vt_ * T__ - Vt__ * T_) / Det;
                    B12 = (T * Vt__ - Vt * T__) / Det;
                    B13 = (Vt * T_ - T * Vt_) / Det;

                    B21 = (V__ * T_ - T__ * V_) / Det;
                    B22 = (V * T__ - V__ * T) / Det;
                    B23 = (T * V_ - V * T_) / Det;

                    B31 = (V_ * Vt__ - Vt_ * V__) / Det;
                    B32 = (V__ * Vt - V * Vt__) / Det;
                    B33 = (V * Vt_ - V_ * Vt) / Det;

                    // The face averages are passed through the new matrix before the offsets are
                    // taken, so the B coefficients must be set first.
                    AlignData(X1X, X1Y, X1Z, out X1X, out X1Y, out X1Z);
                    AlignData(X2X, X2Y, X2Z, out X2X, out X2Y, out X2Z);
                    AlignData(Y1X, Y1Y, Y1Z, out Y1X, out Y1Y, out Y1Z);
                    AlignData(Y2X, Y2Y, Y2Z, out Y2X, out Y2Y, out Y2Z);
                    AlignData(Z1X, Z1Y, Z1Z, out Z1X, out Z1Y, out Z1Z);
                    AlignData(Z2X, Z2Y, Z2Z, out Z2X, out Z2Y, out Z2Z);

                    // The offset is the midpoint of the aligned plus and minus face readings on
                    // their own axis, and the slope is half the distance between them.
                    XOffset = (X1X + X2X) / 2;
                    YOffset = (Y1Y + Y2Y) / 2;
                    ZOffset = (Z1Z + Z2Z) / 2;

                    XSlope = (X1X - X2X) / 2;
                    YSlope = (Y1Y - Y2Y) / 2;
                    ZSlope = (Z1Z - Z2Z) / 2;

                    valid = true;
                }

                /// <summary>
                /// After alignment, (value − offset) / slope maps the aligned plus-face reading to
                /// +1 and the minus-face reading to −1 on each axis.
                /// </summary>
                public void CalibrateData(double X, double Y, double Z, out double Xc, out double Yc, out double Zc)
                {
                    AlignData(X, Y, Z, out Xc, out Yc, out Zc);

                    // A slope of zero, from identical plus and minus faces, produces infinities.
                    Xc = (Xc - XOffset) / XSlope;
                    Yc = (Yc - YOffset) / YSlope;
                    Zc = (Zc - ZOffset) / ZSlope;

                }

                /// <summary>
                /// Multiplies the raw vector by B, row by row. It is used for incoming samples and,
                /// inside BuildMatrix, for the averaged face readings.
                /// </summary>
                private void AlignData(double X, double Y, double Z, out double Xa, out double Ya, out double Za)
                {
                    Xa = (X * B11) + (Y * B12) + (Z * B13);
                    Ya = (X * B21) + (Y * B22) + (Z * B23);
                    Za = (X * B31) + (Y * B32) + (Z * B33);
                }

                public override string ToString()
                {
                    StringBuilder sb = new StringBuilder();

                    sb.AppendFormat("B11     = {0}\n", B11);
                    sb.AppendFormat("B12     = {0}\n", B12);
                    sb.AppendFormat("B13     = {0}\n", B13);
                    sb.AppendFormat("B21     = {0}\n", B21);
                    sb.AppendFormat("B22     = {0}\n", B22);
                    sb.AppendFormat("B23     = {0}\n", B23);
                    sb.AppendFormat("B31     = {0}\n", B31);
                    sb.AppendFormat("B32     = {0}\n", B32);
                    sb.AppendFormat("B33     = {0}\n", B33);
                    sb.AppendFormat("XOffset = {0}\n", XOffset);
                    sb.AppendFormat("XSlope  = {0}\n", XSlope);
                    sb.AppendFormat("YOffset = {0}\n", YOffset);
                    sb.AppendFormat("YSlope  = {0}\n", YSlope);
                    sb.AppendFormat("ZOffset = {0}\n", ZOffset);
                    sb.AppendFormat("ZSlope  = {0}\n", ZSlope);

                    return sb.ToString();
                }
            }

            /// <summary>
            /// Ordered by start temperature, because Parse sorts the points first. GetCalData
            /// relies on this order when it keeps the last segment that starts at or below the
            /// temperature.
            /// </summary>
            private List<CalSegment> Segments = new List<CalSegment>();
            /// <summary>
            /// Shared by every Calibrate call on this instance and rebuilt whenever the temperature
            /// changes.
            /// </summary>
            private AlignMatrix AlignmentMatrix = new AlignMatrix();
            /// <summary>
            /// −100 serves as "no matrix built yet". Any real temperature other than exactly −100
            /// differs from it, so the first valid temperature always triggers a build.
            /// </summary>
            private double OldCalTemp = -100;

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < Segments.Count; i++)
                {
                    sb.AppendFormat("Segment[{0}]\n{1}\n", i, Segments[i].ToString());
                }

                return sb.ToString();
            }
            /// <summary>
            /// Reads Accel.{index}.Points points. Each point needs Temperature and twelve X/Y/Z
            /// triples keyed Accel.{index}.{point}.{X+|X-|Y+|Y-|Z+|Z-}.{1|2}, with points numbered
            /// from 1. The points are sorted by temperature before the segments are built.
            /// </summary>
            public override bool Parse(Dictionary<string, string> keys, int index)
            {
                List<caldata> Points = new List<caldata>();

                // Cleared before any key is read, so a second Parse replaces the earlier segments
                // instead of appending to them. If it then fails, the list stays empty.
                Segments.Clear();
                int Count;

                if (!GetValue_int(keys, string.Format("Accel.{0}.Points", index), out Count)) return false;

                for (int i = 0; i < Count; i++)
                {
                    caldata cal = new caldata();

                    // Points are numbered from 1 in the keys, for example "Accel.1.2.Temperature"
                    // for point 2 of entry 1, while the loop index starts at 0.
                    if (!GetValue_double(keys, string.Format("Accel.{0}.{1}.Temperature", index, i + 1), out cal.Temperature)) return false;

                    if (!GetXYZ(keys, index, i + 1, "X+", 1, out cal.XP1_X, out cal.XP1_Y, out cal.XP1_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "X+", 2, out cal.XP2_X, out cal.XP2_Y, out cal.XP2_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "X-", 1, out cal.XM1_X, out cal.XM1_Y, out cal.XM1_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "X-", 2, out cal.XM2_X, out cal.XM2_Y, out cal.XM2_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "Y+", 1, out cal.YP1_X, out cal.YP1_Y, out cal.YP1_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "Y+", 2, out cal.YP2_X, out cal.YP2_Y, out cal.YP2_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "Y-", 1, out cal.YM1_X, out cal.YM1_Y, out cal.YM1_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "Y-", 2, out cal.YM2_X, out cal.YM2_Y, out cal.YM2_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "Z+", 1, out cal.ZP1_X, out cal.ZP1_Y, out cal.ZP1_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "Z+", 2, out cal.ZP2_X, out cal.ZP2_Y, out cal.ZP2_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "Z-", 1, out cal.ZM1_X, out cal.ZM1_Y, out cal.ZM1_Z)) return false;
                    if (!GetXYZ(keys, index, i + 1, "Z-", 2, out cal.ZM2_X, out cal.ZM2_Y, out cal.ZM2_Z)) return false;

                    Points.Add(cal);
                }

                // At least one point is required, because the segment setup below indexes Points[0].
                if (Points.Count == 0) return false;
                // The points may appear in the text in any temperature order. After sorting,
                // Points[0] is the coldest and the last point the hottest.
                Points.Sort(Compare_caldata_Temp);

                CalSegment s;

                // Low temp segment
                if (Points[0].Temperature > -40.0)
                {
                    // For example, points at 0 and 50 °C give three segments: a flat one starting
                    // at −40 with the 0 °C readings, a sloped one from 0 to 50, and a flat one
                    // starting at 50 with the 50 °C readings. A single point at 25 °C gives two
                    // flat segments, starting at −40 and 25, both holding that point.
                    s = new CalSegment();
                    s.SetParameters(-40, Points[0]);
                    Segments.Add(s);
                }

                // Temp interleaved segments
                for (int i = 0; i < Points.Count - 1; i++)
                {
                    // Each adjacent pair of points forms one sloped segment that starts at the
                    // cooler point's temperature. N points give N − 1 such segments.
                    s = new CalSegment();
                    s.SetParameters(Points[i], Points[i + 1]);
                    Segments.Add(s);
                }

                // High temp segment
                if (Points[Points.Count - 1].Temperature < 85.0)
                {
                    // A point at or above 85 °C gets no flat high segment. Its sloped segment then
                    // also covers the clamped range up to 85.
                    s = new CalSegment();
                    s.SetParameters(Points[Points.Count - 1].Temperature, Points[Points.Count - 1]);
                    Segments.Add(s);
                }
                return true;
            }

            /// <summary>
            /// Clamps the temperature to -40..85 °C and picks the last segment whose start
            /// temperature is at or below it. The first segment also serves temperatures below
            /// every start.
            /// </summary>
            private caldata GetCalData(double Temp)
            {
                if (Temp < -40.0) Temp = -40.0;
                else if (Temp > 85.0) Temp = 85.0;

                if (Segments.Count > 0)
                {
                    // For example, with segments starting at −40, 0 and 50, Temp 30 selects the 0
                    // segment. A temperature of 90 is clamped to 85 and selects the 50 segment.
                    CalSegment s = Segments[0];

                    for (int i = 1; i < Segments.Count; i++)
                    {
                        if (Temp >= Segments[i].Temperature)
                            s = Segments[i];
                    }
                    return s.GetCalData(Temp);
                }
                else return null;
            }

            /// <summary>
            /// Sort comparer giving ascending temperature, by the sign of the difference.
            /// </summary>
            private int Compare_caldata_Temp(caldata x, caldata y)
            {
                if (x.Temperature - y.Temperature > 0) return 1;
                else if (x.Temperature - y.Temperature < 0) return -1;
                else return 0;
            }

            /// <summary>
            /// The key must hold exactly three comma-separated numbers. Otherwise false is returned
            /// and X, Y and Z stay 0.
            /// </summary>
            private bool GetXYZ(Dictionary<string, string> keys, int index, int Point, string Axis, int Face, out double X, out double Y, out double Z)
            {
                X = 0.0;
                Y = 0.0;
                Z = 0.0;

                double[] Vals;
                // For example, index 1, point 2, axis "X-" and face 1 read the key
                // "Accel.1.2.X-.1", whose value might be "12, -3, 1000".
                if (!GetValue_double(keys, string.Format("Accel.{0}.{1}.{2}.{3}", index, Point, Axis, Face), out Vals)) return false;

                if (Vals.Length != 3) return false;

                X = Vals[0];
                Y = Vals[1];
                Z = Vals[2];

                return true;
            }

            /// <summary>
            /// The matrix is rebuilt whenever the reported temperature changes, which can happen on
            /// every sample. Without a valid temperature, it is built once from the value last held
            /// in _Temperature.
            /// </summary>
            public override void Calibrate(RawSample RawData, Sample CalData)
            {
                if (RawData._TemperatureValid)
                {
                    if (OldCalTemp != RawData._Temperature)
                    {
                        // GetCalData returns null when no segments exist, and BuildMatrix then
                        // dereferences null. Parse always adds at least one segment on success.
                        AlignmentMatrix.BuildMatrix(GetCalData(RawData._Temperature));
                        OldCalTemp = RawData._Temperature;
                    }
                }

                if (RawData._AccelerationValid)
                {
                    // Covers samples that carry acceleration before any valid temperature has been
                    // seen, or a matrix never built. Once valid is true, this branch is skipped
                    // until a new temperature changes the matrix.
                    if (!AlignmentMatrix.valid)
                    {
                        AlignmentMatrix.BuildMatrix(GetCalData(RawData._Temperature));
                        OldCalTemp = RawData._Temperature;
                    }

                    // The calibrated values go straight into the Sample's acceleration fields
                    // through out parameters.
                    AlignmentMatrix.CalibrateData(RawData._Acceleration_X, RawData._Acceleration_Y, RawData._Acceleration_Z,
                        out CalData._Acceleration_X, out CalData._Acceleration_Y, out CalData._Acceleration_Z);
                }
            }

        }
        /// <summary>
        /// Linear calibration per axis: (raw − ZeroGOffset) / Sensitivity. For example, an offset
        /// of 32768 and a sensitivity of 16384 turn a raw 49152 into 1.0. There is no temperature
        /// dependence.
        /// </summary>
        internal class AccelCalibrate_Static : SampleCalibrate
        {
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("ZeroGOffset_X = {0}\n", ZeroGOffset_X);
                sb.AppendFormat("Sensitivity_X = {0}\n", Sensitivity_X);
                sb.AppendFormat("ZeroGOffset_Y = {0}\n", ZeroGOffset_Y);
                sb.AppendFormat("Sensitivity_Y = {0}\n", Sensitivity_Y);
                sb.AppendFormat("ZeroGOffset_Z = {0}\n", ZeroGOffset_Z);
                sb.AppendFormat("Sensitivity_Z = {0}\n", Sensitivity_Z);

                return sb.ToString();
            }
            /// <summary>
            /// Accepts either a combined ZeroGOffset/Sensitivity pair for all axes or per-axis
            /// _X/_Y/_Z keys. If only one combined key is present, the per-axis keys are still
            /// required.
            /// </summary>
            public override bool Parse(Dictionary<string, string> keys, int index)
            {
                bool Combined = true;

                // The combined keys are read into the X fields. If either one is missing, the
                // per-axis branch below reads every field again, overwriting anything read here.
                bool rv = GetValue_double(keys, string.Format("Accel.{0}.ZeroGOffset", index), out ZeroGOffset_X);
                if (!rv) Combined = false;
                rv = GetValue_double(keys, string.Format("Accel.{0}.Sensitivity", index), out Sensitivity_X);
                if (!rv) Combined = false;

                // With the combined form, all three axes share one offset and one sensitivity.
                if (Combined)
                {
                    ZeroGOffset_Y = ZeroGOffset_X;
                    Sensitivity_Y = Sensitivity_X;
                    ZeroGOffset_Z = ZeroGOffset_X;
                    Sensitivity_Z = Sensitivity_X;
                }
                else
                {
                    if (!GetValue_double(keys, string.Format("Accel.{0}.ZeroGOffset_X", index), out ZeroGOffset_X)) return false;
                    if (!GetValue_double(keys, string.Format("Accel.{0}.Sensitivity_X", index), out Sensitivity_X)) return false;
                    if (!GetValue_double(keys, string.Format("Accel.{0}.ZeroGOffset_Y", index), out ZeroGOffset_Y)) return false;
                    if (!GetValue_double(keys, string.Format("Accel.{0}.Sensitivity_Y", index), out Sensitivity_Y)) return false;
                    if (!GetValue_double(keys, string.Format("Accel.{0}.ZeroGOffset_Z", index), out ZeroGOffset_Z)) return false;
                    if (!GetValue_double(keys, string.Format("Accel.{0}.Sensitivity_Z", index), out Sensitivity_Z)) return false;
                }
                return true;
            }

            /// <summary>
            /// A sensitivity of 0 divides by zero and gives an infinite or NaN result. The defaults
            /// (offset 0, sensitivity 1) pass raw values through unchanged.
            /// </summary>
            public override void Calibrate(RawSample RawData, Sample CalData)
            {
                if (RawData._AccelerationValid)
                {
                    CalData._Acceleration_X = (RawData._Acceleration_X - ZeroGOffset_X) / Sensitivity_X;
                    CalData._Acceleration_Y = (RawData._Acceleration_Y - ZeroGOffset_Y) / Sensitivity_Y;
                    CalData._Acceleration_Z = (RawData._Acceleration_Z - ZeroGOffset_Z) / Sensitivity_Z;
                }
            }

            private double ZeroGOffset_X = 0.0;
            private double Sensitivity_X = 1.0;
            private double ZeroGOffset_Y = 0.0;
            private double Sensitivity_Y = 1.0;
            private double ZeroGOffset_Z = 0.0;
            private double Sensitivity_Z = 1.0;
        }
        /// <summary>
        /// Network settings, used as the reply to the get-configuration code and as the payload for
        /// the set-configuration code. Addresses are kept as dotted text.
        /// </summary>
        public class DeviceConfiguration : CommandBase
        {
            public enum IPAcquireMethod
            {
                Manual = 0,
                DHCP
            }

            /// <summary>
            /// Set only by PacketDecode. GetDeviceConfiguration returns null while this is false.
            /// </summary>
            internal bool Valid = false;

            public IPAcquireMethod IPAcquisition = IPAcquireMethod.DHCP;
            public string IPAddress = "";
            public string Gateway = "";
            public string NetMask = "";
            public UInt16 Port = 1234;

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("IPAcquisition = {0}\n", IPAcquisition.ToString());
                sb.AppendFormat("IPAddress     = {0}\n", IPAddress);
                sb.AppendFormat("Gateway       = {0}\n", Gateway);
                sb.AppendFormat("NetMask       = {0}\n", NetMask);
                sb.AppendFormat("Port          = {0}\n", Port);

                return sb.ToString();
            }

            /// <summary>
            /// An empty reply returns 0 with Valid false. Otherwise 16 bytes are expected: a
            /// version byte, the method, three IPv4 addresses and a port.
            /// </summary>
            internal override int PacketDecode(byte[] data, int idx)
            {
                PacketDecoder p = new PacketDecoder();

                if (((data.Length - idx) <= 0))
                {
                    Valid = false;
                    return 0;
                }

                // The version byte, the method byte, three 4-byte addresses and the 2-byte port
                // add up to 1 + 1 + 12 + 2 = 16.
                if (!p.SetData(data, idx, 16))
                    throw new CXException("DeviceConfiguration.PacketDecode: Invalid packet data length.");

                byte ver = p.Extract_U8();
                if (ver != 1)
                    throw new CXException("DeviceConfiguration.PacketDecode: Unsupported packet format.");

                // The method byte is cast without a check, so values other than 0 and 1 decode to
                // unnamed enum values.
                IPAcquisition = (IPAcquireMethod)p.Extract_U8();
                // Each address takes four consecutive bytes, printed in order as a.b.c.d. The
                // argument order of string.Format fixes the extraction order.
                IPAddress = string.Format("{0}.{1}.{2}.{3}",
                    p.Extract_U8(), p.Extract_U8(), p.Extract_U8(), p.Extract_U8());
                Gateway = string.Format("{0}.{1}.{2}.{3}",
                    p.Extract_U8(), p.Extract_U8(), p.Extract_U8(), p.Extract_U8());
                NetMask = string.Format("{0}.{1}.{2}.{3}",
                    p.Extract_U8(), p.Extract_U8(), p.Extract_U8(), p.Extract_U8());
                Port = p.Extract_U16();

                Valid = true;
                return 16;
            }

            /// <summary>
            /// A blank address encodes as 0.0.0.0. An unparsable address gives an empty array,
            /// which PacketEncode rejects. An IPv6 address gives 16 bytes, which is also rejected.
            /// </summary>
            private byte[] IPString2byte(string address)
            {
                // Whitespace-only text counts as blank.
                if (address.Trim() == "") return new byte[4];

                System.Net.IPAddress ipad;
                if (!System.Net.IPAddress.TryParse(address, out ipad))
                    return new byte[0];

                return ipad.GetAddressBytes();
            }

            internal override byte[] PacketEncode()
            {
                byte[] ipad = IPString2byte(IPAddress);
                byte[] gw = IPString2byte(Gateway);
                byte[] nm = IPString2byte(NetMask);

                // All three addresses are checked before the encoder is created, so an invalid one
                // throws before any bytes are built.
                if (ipad.Length != 4)
                    throw new CXException("DeviceConfiguration.PacketEncode: Invalid IP Address.");
                if (gw.Length != 4)
                    throw new CXException("DeviceConfiguration.PacketEncode: Invalid Gateway Address.");
                if (nm.Length != 4)
                    throw new CXException("DeviceConfiguration.PacketEncode: Invalid Netmask.");

                // Same layout as the 16-byte reply: version 1, the method, IP address, gateway,
                // netmask, then the port.
                PacketEncoder pe = new PacketEncoder();
                pe.Add((byte)1);
                pe.Add((byte)IPAcquisition);

                pe.Add(ipad);
                pe.Add(gw);
                pe.Add(nm);

                pe.Add(Port);

                return pe.ToArray();
            }
        }
        /// <summary>
        /// Decoded reply to the status code: a version byte, the Operational flag and two 32-bit
        /// fault words. That is 1 + 1 + 4 + 4 = 10 bytes.
        /// </summary>
        public class DeviceStatus : CommandBase
        {
            public bool Operational = false;
            public bool System_ID = false;
            public bool System_ManufactureInfo = false;
            public bool System_Name = false;
            public bool System_UserAccount = false;
            public bool System_AdminAccount = false;
            public bool System_CoreAccount = false;
            public bool System_Configuration = false;
            public bool System_Other = false;

            public bool Sensor_Detect = false;
            public bool Sensor_ID = false;
            public bool Sensor_Version = false;
            public bool Sensor_ProcMismatch = false;
            public bool Sensor_Other = false;

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Operational            = {0}\n", Operational);

                sb.AppendFormat("System_ID              = {0}\n", System_ID);
                sb.AppendFormat("System_ManufactureInfo = {0}\n", System_ManufactureInfo);
                sb.AppendFormat("System_Name            = {0}\n", System_Name);
                sb.AppendFormat("System_UserAccount     = {0}\n", System_UserAccount);
                sb.AppendFormat("System_AdminAccount    = {0}\n", System_AdminAccount);
                sb.AppendFormat("System_CoreAccount     = {0}\n", System_CoreAccount);
                sb.AppendFormat("System_Configuration   = {0}\n", System_Configuration);
                sb.AppendFormat("System_Other           = {0}\n", System_Other);

                sb.AppendFormat("Sensor_Detect          = {0}\n", Sensor_Detect);
                sb.AppendFormat("Sensor_ID              = {0}\n", Sensor_ID);
                sb.AppendFormat("Sensor_Version         = {0}\n", Sensor_Version);
                sb.AppendFormat("Sensor_ProcMismatch    = {0}\n", Sensor_ProcMismatch);
                sb.AppendFormat("Sensor_Other           = {0}\n", Sensor_Other);

                return sb.ToString();
            }

            internal override int PacketDecode(byte[] data, int idx)
            {
                PacketDecoder p = new PacketDecoder();

                if (!p.SetData(data, idx, 10))
                    throw new CXException("DeviceStatus.PacketDecode: Invalid packet data length.");

                byte ver = p.Extract_U8();
                if (ver != 1)
                    throw new CXException("DeviceStatus.PacketDecode: Unsupported packet format.");

                Operational = p.Extract_Bool();

                uint SystemStatus = p.Extract_U32();
                uint SensorStatus = p.Extract_U32();

                // A device bit that is set means a fault, so each flag is true when its bit is
                // clear. The "Other" flags are true when no bits above the named ones are set.
                System_ID = !BitBool(SystemStatus, 0);
                System_ManufactureInfo = !BitBool(SystemStatus, 1);
                System_Name = !BitBool(SystemStatus, 2);
                System_UserAccount = !BitBool(SystemStatus, 3);
                System_AdminAccount = !BitBool(SystemStatus, 4);
                System_CoreAccount = !BitBool(SystemStatus, 5);
                System_Configuration = !BitBool(SystemStatus, 6);

                Sensor_Detect = !BitBool(SensorStatus, 0);
                Sensor_ID = !BitBool(SensorStatus, 1);
                Sensor_Version = !BitBool(SensorStatus, 2);
                Sensor_ProcMismatch = !BitBool(SensorStatus, 3);

                // For example, SystemStatus 0x00000005 has bits 0 and 2 set, so System_ID and
                // System_Name are false, the other named flags are true, and System_Other is true.
                // SensorStatus 0x10 leaves every named sensor flag true but sets Sensor_Other to
                // false.
                System_Other = ((SystemStatus & 0xFFFFFF80) == 0);
                Sensor_Other = ((SensorStatus & 0xFFFFFFF0) == 0);

                return 10;
            }

            /// <summary>
            /// Tests bit 0..31 of Data. For bit 31, 1 &lt;&lt; 31 is negative as an int, but
            /// casting it to uint gives the intended 0x80000000 mask.
            /// </summary>
            private bool BitBool(uint Data, int bit)
            {
                uint Mask = (uint)(1 << bit);
                return ((Data & Mask) != 0);
            }

            internal override byte[] PacketEncode()
            {
                throw new CXException("DeviceStatus.PacketEncode: Packet encoding not supported.");
            }
        }
        /// <summary>
        /// Manufacturing record: the processor-board number and the manufacture date. It is decoded
        /// from the manufacture-info reply, and PacketEncode writes the same 66-byte layout.
        /// </summary>
        public class ManufactureInfo : CommandBase
        {
            /// <summary>
            /// False until a non-empty reply is decoded. GetManufactureInfo returns null while it
            /// is false.
            /// </summary>
            internal bool Valid = false;

            public string ProcessorBoard_ProcNumber = "";
            /// <summary>
            /// Initialized to the current UTC time when constructed, so an undecoded instance shows
            /// its creation time as the date.
            /// </summary>
            public DateTime ManufacturerDate = DateTime.UtcNow;


            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("ProcessorBoard_ProcNumber = {0}\n", ProcessorBoard_ProcNumber);
                sb.AppendFormat("ManufacturerDate          = {0}\n", StringFormatting.DateTimeString(ManufacturerDate));

                return sb.ToString();
            }
            internal override int PacketDecode(byte[] data, int idx)
            {
                PacketDecoder p = new PacketDecoder();

                if (((data.Length - idx) <= 0))
                {
                    Valid = false;
                    return 0;
                }

                // 1 version byte, 1 reserved byte, a 32-byte processor number and a 32-byte date
                // field add up to 66.
                if (!p.SetData(data, idx, 66))
                    throw new CXException("ManufactureInfo.PacketDecode: Invalid packet data length.");

                byte ver = p.Extract_U8();
                byte dummy = p.Extract_U8();
                // Any version but 1 is rejected. The reserved byte after it is skipped.
                if (ver != 1)
                    throw new CXException("ManufactureInfo.PacketDecode: Unsupported packet format.");

                ProcessorBoard_ProcNumber = p.Extract_String(32);
                ManufacturerDate = p.Extract_DateTime(32);

                Valid = true;
                return 66;
            }

            /// <summary>
            /// Version 1 and a reserved 0 byte, then the processor number and the formatted date,
            /// each in a 32-byte field. This mirrors what PacketDecode reads.
            /// </summary>
            internal override byte[] PacketEncode()
            {
                PacketEncoder pe = new PacketEncoder();

                pe.Add((byte)1);
                pe.Add((byte)0);
                pe.Add(ProcessorBoard_ProcNumber, 32);
                pe.Add(StringFormatting.DateTimeString(ManufacturerDate), 32);

                return pe.ToArray();
            }

        }
        /// <summary>
        /// Used both ways: as the payload for SetDeviceName and as the decoded reply for
        /// GetDeviceName.
        /// </summary>
        internal class DeviceNameCommand : CommandBase
        {
            public string Name = "";

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Name = {0}\n", Name);

                return sb.ToString();
            }
            internal override int PacketDecode(byte[] data, int idx)
            {
                PacketDecoder p = new PacketDecoder();

                // An empty reply clears Name and consumes no bytes, so GetDeviceName returns an
                // empty string instead of throwing.
                if (((data.Length - idx) <= 0))
                {
                    Name = "";
                    return 0;
                }

                if (!p.SetData(data, idx, 33))
                    throw new CXException("DeviceNameCommand.PacketDecode: Invalid packet data length.");

                byte ver = p.Extract_U8();
                if (ver != 1)
                    throw new CXException("DeviceNameCommand.PacketDecode: Unsupported packet format.");

                Name = p.Extract_String(32);
                return 33;
            }

            internal override byte[] PacketEncode()
            {
                PacketEncoder pe = new PacketEncoder();
                pe.Add((byte)1);
                // The name goes into a fixed 32-byte field, matching the 33-byte reply read by
                // PacketDecode.
                pe.Add(Name, 32);

                return pe.ToArray();
            }
        }
        /// <summary>
        /// Encode-only request for the set-password code. Its layout matches LoginCommand: version
        /// 1, the user byte and the 64-byte password field.
        /// </summary>
        internal class PasswordCommand : CommandBase
        {
            public string Password = "";
            public PasswordUserID UserID = PasswordUserID.User;
            /// <summary>
            /// Has no Guest entry. The public SetPassword casts LoginUserID, so only User (1) and
            /// Admin (2) are reachable, and Core only from internal callers.
            /// </summary>
            public enum PasswordUserID
            {
                User = 1,
                Admin = 2,
                Core = 3
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("UserID   = {0}\n", UserID.ToString());
                sb.AppendFormat("Password = {0}\n", "********");

                return sb.ToString();
            }

            internal override int PacketDecode(byte[] data, int idx)
            {
                throw new CXException("PasswordCommand.PacketDecode: Packet decoding not supported.");
            }

            internal override byte[] PacketEncode()
            {
                PacketEncoder pe = new PacketEncoder();
                pe.Add((byte)1);
                pe.Add((byte)UserID);
                pe.Add(Password, 64);

                return pe.ToArray();
            }
        }
        /// <summary>
        /// Decoded reply for the sensor-information code: version, a 32-byte processor string and a
        /// version triple. That is 1 + 32 + 1 + 1 + 2 = 37 bytes.
        /// </summary>
        public class SensorInformation : CommandBase
        {
            public string ProcString = "";
            public string FirmwareVersion = "";

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("ProcString      = {0}\n", ProcString);
                sb.AppendFormat("FirmwareVersion = {0}\n", FirmwareVersion);

                return sb.ToString();
            }
            internal override int PacketDecode(byte[] data, int idx)
            {
                PacketDecoder p = new PacketDecoder();

                if (!p.SetData(data, idx, 37))
                    throw new CXException("SensorInformation.PacketDecode: Invalid packet data length.");

                byte ver = p.Extract_U8();
                if (ver != 1)
                    throw new CXException("SensorInformation.PacketDecode: Unsupported packet format.");

                ProcString = p.Extract_String(32);
                // The major and minor bytes are read first, then a 16-bit build. For example,
                // bytes 2 and 1 with a build of 300 give "2.1.300".
                FirmwareVersion = string.Format("{0}.{1}.{2}", p.Extract_U8(), p.Extract_U8(), p.Extract_U16());

                return 37;
            }

            internal override byte[] PacketEncode()
            {
                throw new CXException("SensorInformation.PacketEncode: Packet encoding not supported.");
            }
        }
        /// <summary>
        /// Two-axis tilt calibration without temperature dependence. Each axis is normalized
        /// linearly and then converted to an angle by arcsine.
        /// </summary>
        internal class TiltCalibrate_Static : SampleCalibrate
        {
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("ZeroGOffset_X = {0}\n", ZeroGOffset_X);
                sb.AppendFormat("Sensitivity_X = {0}\n", Sensitivity_X);
                sb.AppendFormat("ZeroGOffset_Y = {0}\n", ZeroGOffset_Y);
                sb.AppendFormat("Sensitivity_Y = {0}\n", Sensitivity_Y);

                return sb.ToString();
            }
            /// <summary>
            /// Same layout as the acceleration static calibration, but for the two tilt axes only.
            /// </summary>
            public override bool Parse(Dictionary<string, string> keys, int index)
            {
                bool Combined = true;

                // As in the acceleration version, a missing combined key sends parsing to the
                // per-axis keys, which then overwrite these X values.
                bool rv = GetValue_double(keys, string.Format("Tilt.{0}.ZeroGOffset", index), out ZeroGOffset_X);
                if (!rv) Combined = false;
                rv = GetValue_double(keys, string.Format("Tilt.{0}.Sensitivity", index), out Sensitivity_X);
                if (!rv) Combined = false;

                if (Combined)
                {
                    ZeroGOffset_Y = ZeroGOffset_X;
                    Sensitivity_Y = Sensitivity_X;
                }
                else
                {
                    if (!GetValue_double(keys, string.Format("Tilt.{0}.ZeroGOffset_X", index), out ZeroGOffset_X)) return false;
                    if (!GetValue_double(keys, string.Format("Tilt.{0}.Sensitivity_X", index), out Sensitivity_X)) return false;
                    if (!GetValue_double(keys, string.Format("Tilt.{0}.ZeroGOffset_Y", index), out ZeroGOffset_Y)) return false;
                    if (!GetValue_double(keys, string.Format("Tilt.{0}.Sensitivity_Y", index), out Sensitivity_Y)) return false;
                }
                return true;
            }

            public override void Calibrate(RawSample RawData, Sample CalData)
            {
                if (RawData._TiltValid)
                {
                    // The normalized reading is treated as the sine of the angle and converted to
                    // degrees. Values outside -1..1 give NaN.
                    CalData._Tilt_X = CalibrateTilt((RawData._Tilt_X - ZeroGOffset_X) / Sensitivity_X);
                    CalData._Tilt_Y = CalibrateTilt((RawData._Tilt_Y - ZeroGOffset_Y) / Sensitivity_Y);
                }
            }

            /// <summary>
            /// For example, an offset of 0 and a sensitivity of 1000 turn a raw 500 into 0.5, and
            /// Asin(0.5) gives 30°.
            /// </summary>
            private double CalibrateTilt(double Data)
            {
                return (Math.Asin(Data) * (180.0 / Math.PI));
            }

            /// <summary>
            /// The defaults pass the raw value straight into Asin, so any raw tilt other than −1, 0
            /// or 1 becomes NaN unless Parse has run.
            /// </summary>
            private double ZeroGOffset_X = 0.0;
            private double Sensitivity_X = 1.0;
            private double ZeroGOffset_Y = 0.0;
            private double Sensitivity_Y = 1.0;

        }
        // Calibration Point Class
        internal class TiltCalibrate_CalPoint : SampleCalibrate
        {
            /// <summary>
            /// One tilt calibration record. Each of the four faces (X−, X+, Y−, Y+) has an X/Y
            /// reading at the first position (_0_) and at the second position (_10_), and Angle is
            /// the tilt between the two positions in degrees.
            /// </summary>
            private class caldata
            {
                public double Temperature = 25;		// Temperature 
                /// <summary>
                /// A default of 10 degrees. Parse always overwrites it with the Tilt.{index}.Angle
                /// key.
                /// </summary>
                public double Angle = 10;

                public double XM_0_X = 0;		// -X vector
                public double XM_0_Y = 0;
                public double XP_0_X = 0;		// +X vector
                public double XP_0_Y = 0;
                public double YM_0_X = 0;		// -Y vector
                public double YM_0_Y = 0;
                public double YP_0_X = 0;		// +Y vector
                public double YP_0_Y = 0;
                public double XM_10_X = 0;		// -X vector
                public double XM_10_Y = 0;
                public double XP_10_X = 0;		// +X vector
                public double XP_10_Y = 0;
                public double YM_10_X = 0;		// -Y vector
                public double YM_10_Y = 0;
                public double YP_10_X = 0;		// +Y vector
                public double YP_10_Y = 0;
                public override string ToString()
                {
                    StringBuilder sb = new StringBuilder();

                    sb.AppendFormat("Temperature = {0}\n", Temperature);
                    sb.AppendFormat("Angle       = {0}\n", Angle);
                    sb.AppendFormat("XM_0_X      = {0}\n", XM_0_X);
                    sb.AppendFormat("XM_0_Y      = {0}\n", XM_0_Y);
                    sb.AppendFormat("XP_0_X      = {0}\n", XP_0_X);
                    sb.AppendFormat("XP_0_Y      = {0}\n", XP_0_Y);
                    sb.AppendFormat("YM_0_X      = {0}\n", YM_0_X);
                    sb.AppendFormat("YM_0_Y      = {0}\n", YM_0_Y);
                    sb.AppendFormat("YP_0_X      = {0}\n", YP_0_X);
                    sb.AppendFormat("YP_0_Y      = {0}\n", YP_0_Y);
                    sb.AppendFormat("XM_10_X     = {0}\n", XM_10_X);
                    sb.AppendFormat("XM_10_Y     = {0}\n", XM_10_Y);
                    sb.AppendFormat("XP_10_X     = {0}\n", XP_10_X);
                    sb.AppendFormat("XP_10_Y     = {0}\n", XP_10_Y);
                    sb.AppendFormat("YM_10_X     = {0}\n", YM_10_X);
                    sb.AppendFormat("YM_10_Y     = {0}\n", YM_10_Y);
                    sb.AppendFormat("YP_10_X     = {0}\n", YP_10_X);
                    sb.AppendFormat("YP_10_Y     = {0}\n", YP_10_Y);

                    return sb.ToString();
                }
            }

            /// <summary>
            /// The 2×2 counterpart of the acceleration alignment matrix, with the same valid flag
            /// and the same offset and slope scaling, plus the arcsine step in CalibrateData.
            /// </summary>
            private class AlignMatrix
            {
                public bool valid = false;

                private double B11 = 0.0;
                private double B12 = 0.0;
                private double B21 = 0.0;
                private double B22 = 0.0;

                private double XOffset = 0.0;
                private double YOffset = 0.0;
                private double XSlope = 0.0;
                private double YSlope = 0.0;

                /// <summary>
                /// Builds a 2×2 alignment matrix from the averaged direction vectors of the 0/10
                /// tilt positions. It inverts the normalized matrix using the determinant, V·S_ -
                /// S·V_. The offsets are taken from the aligned midpoints. The slopes are the
                /// change in aligned half-difference between the two positions, divided by
                /// sin(Angle). For example, with Angle 10 the divisor is sin(10°), about 0.1736.
                /// </summary>
                public void BuildMatrix(caldata cal)
                {
                    // The X- and Y- displacement vectors are negated so that they point the same
                    // way as X+ and Y+ before each pair is averaged.
                    double Vmx = (cal.XM_10_X - cal.XM_0_X) * -1.0;
                    double Vmy = (cal.XM_10_Y - cal.XM_0_Y) * -1.0;
                    double Vpx = (cal.XP_10_X - cal.XP_0_X);
                    double Vpy = (cal.XP_10_Y - cal.XP_0_Y);

                    double Psx = (cal.YP_10_X - cal.YP_0_X);
                    double Psy = (cal.YP_10_Y - cal.YP_0_Y);
                    double Thx = (cal.YM_10_X - cal.YM_0_X) * -1.0;
                    double Thy = (cal.YM_10_Y - cal.YM_0_Y) * -1.0;

                    // Each axis direction is the mean of its plus displacement and its
                    // sign-flipped minus displacement.
                    double Vx = (Vmx + Vpx) / 2;
                    double Vy = (Vmy + Vpy) / 2;
                    double Sx = (Thx + Psx) / 2;
                    double Sy = (Thy + Psy) / 2;
                    // As in the 3-axis version, each magnitude runs across a row (the X or the Y
                    // component of both direction vectors), and each row is normalized by its own
                    // magnitude.
                    double Vm = Math.Sqrt(Vx * Vx + Sx * Sx);
                    double Sm = Math.Sqrt(Vy * Vy + Sy * Sy);

                    double Vs = Math.Acos(Vx / Vm);
                    double Ss = Math.Acos(Sy / Sm);


                    double V = Vx / Vm;
                    double S = Sx / Vm;

                    double V_ = Vy / Sm;
                    double S_ = Sy / Sm;


                    // A zero determinant, for example collinear calibration vectors, makes all
                    // four coefficients infinite or NaN.
                    double Det = V * S_ - S * V_;

                    // The standard 2×2 inverse [S_ −S; −V_ V] / Det. If the X direction lies
                    // purely along X and the Y direction purely along Y, then V = S_ = 1 and S =
                    // V_ = 0, so Det is 1 and B is the identity.
                    B11 = S_ / Det;
                    B12 = S * -1.0 / Det;
                    B21 = V_ * -1.0 / Det;
                    B22 = V / Det;

                    // All eight readings pass through the new B before offsets and slopes are
                    // taken, so the B coefficients must be set first.
                    caldata data = AlignDataSet(cal);

                    // The midpoint of the plus and minus faces at each position, for the X faces
                    // (P/V10) and for the Y faces (S/T10).
                    double PX = (data.XP_0_X + data.XM_0_X) / 2;
                    double PY = (data.XP_0_Y + data.XM_0_Y) / 2;
                    double SX = (data.YP_0_X + data.YM_0_X) / 2;
                    double SY = (data.YP_0_Y + data.YM_0_Y) / 2;
                    double V10X = (data.XP_10_X + data.XM_10_X) / 2;
                    double V10Y = (data.XP_10_Y + data.XM_10_Y) / 2;
                    double T10X = (data.YP_10_X + data.YM_10_X) / 2;
                    double T10Y = (data.YP_10_Y + data.YM_10_Y) / 2;

                    // Half the plus-minus span at each position. The slope comes only from how
                    // much this span changes between the two positions.
                    double XSlopeX = (data.XP_0_X - data.XM_0_X) / 2;
                    double XSlopeY = (data.XP_0_Y - data.XM_0_Y) / 2;
                    double SSlopeX = (data.YP_0_X - data.YM_0_X) / 2;
                    double SSlopeY = (data.YP_0_Y - data.YM_0_Y) / 2;
                    double V10SlopeX = (data.XP_10_X - data.XM_10_X) / 2;
                    double V10SlopeY = (data.XP_10_Y - data.XM_10_Y) / 2;
                    double T10SlopeX = (data.YP_10_X - data.YM_10_X) / 2;
                    double T10SlopeY = (data.YP_10_Y - data.YM_10_Y) / 2;

                    // Only the X component of the X faces and the Y component of the Y faces go
                    // into the slopes. The two cross deltas are computed but not used further.
                    double XSlopeXDelta = V10SlopeX - XSlopeX;
                    double XSlopeYDelta = V10SlopeY - XSlopeY;
                    double SSlopeXDelta = T10SlopeX - SSlopeX;
                    double SSlopeYDelta = T10SlopeY - SSlopeY;

                    // Each offset averages four midpoints: both face pairs at both positions.
                    XOffset = (PX + SX + V10X + T10X) / 4;
                    YOffset = (PY + SY + V10Y + T10Y) / 4;

                    // For example, an aligned span change of 1736 over a 10° Angle gives a slope
                    // of 1736 / 0.1736, about 10000.
                    double Theta = Math.Sin(cal.Angle * (Math.PI / 180.0));
                    XSlope = XSlopeXDelta / Theta;
                    YSlope = SSlopeYDelta / Theta;

                    valid = true;
                }

                /// <summary>
                /// Returns a new caldata with all eight readings passed through B. Temperature and
                /// Angle are copied unchanged, and the input is left untouched.
                /// </summary>
                private caldata AlignDataSet(caldata cal)
                {
                    caldata a = new caldata();

                    a.Temperature = cal.Temperature;
                    a.Angle = cal.Angle;

                    AlignData(cal.XM_0_X, cal.XM_0_Y, out a.XM_0_X, out a.XM_0_Y);
                    AlignData(cal.XP_0_X, cal.XP_0_Y, out a.XP_0_X, out a.XP_0_Y);
                    AlignData(cal.YM_0_X, cal.YM_0_Y, out a.YM_0_X, out a.YM_0_Y);
                    AlignData(cal.YP_0_X, cal.YP_0_Y, out a.YP_0_X, out a.YP_0_Y);
                    AlignData(cal.XM_10_X, cal.XM_10_Y, out a.XM_10_X, out a.XM_10_Y);
                    AlignData(cal.XP_10_X, cal.XP_10_Y, out a.XP_10_X, out a.XP_10_Y);
                    AlignData(cal.YM_10_X, cal.YM_10_Y, out a.YM_10_X, out a.YM_10_Y);
                    AlignData(cal.YP_10_X, cal.YP_10_Y, out a.YP_10_X, out a.YP_10_Y);

                    return a;
                }

                public void CalibrateData(double Temp, double X, double Y, out double Xc, out double Yc)
                {
                    // The gain is a cubic in temperature, read as a percentage. At 25 °C it works
                    // out to about +0.0099 %, a multiplier of about 1.000099. At 0 °C it is −0.031
                    // %, a multiplier of 0.99969.
                    AlignData(X, Y, out Xc, out Yc);

                    // Compensate gain for temperature
                    double Gain = -.0000005 * Math.Pow(Temp, 3) - .00005 * Math.Pow(Temp, 2) + .0032 * Temp - .031;
                    // The cubic gives a percentage, which is turned here into a multiplier around
                    // 1.
                    Gain = 1 + Gain / 100;

                    double XSlopeT = XSlope * Gain;
                    double YSlopeT = YSlope * Gain;

                    // The temperature-adjusted slope replaces the stored slope only for this
                    // sample. XSlope and YSlope themselves are never changed.
                    Xc = (Xc - XOffset) / XSlopeT;
                    Yc = (Yc - YOffset) / YSlopeT;

                    // Asin returns NaN when the normalized value falls outside -1..1, so
                    // out-of-range readings come out as NaN degrees.
                    Xc = Math.Asin(Xc) * (180.0 / Math.PI);
                    Yc = Math.Asin(Yc) * (180.0 / Math.PI);
                }

                /// <summary>
                /// Multiplies the 2-vector by B.
                /// </summary>
                private void AlignData(double X, double Y, out double Xa, out double Ya)
                {
                    Xa = (X * B11) + (Y * B12);
                    Ya = (X * B21) + (Y * B22);
                }

                public override string ToString()
                {
                    StringBuilder sb = new StringBuilder();

                    sb.AppendFormat("B11     = {0}\n", B11);
                    sb.AppendFormat("B12     = {0}\n", B12);
                    sb.AppendFormat("B21     = {0}\n", B21);
                    sb.AppendFormat("B22     = {0}\n", B22);
                    sb.AppendFormat("XOffset = {0}\n", XOffset);
                    sb.AppendFormat("XSlope  = {0}\n", XSlope);
                    sb.AppendFormat("YOffset = {0}\n", YOffset);
                    sb.AppendFormat("YSlope  = {0}\n", YSlope);

                    return sb.ToString();
                }
            }


            /// <summary>
            /// Built once, inside Parse, from the single calibration record. Unlike the
            /// acceleration calibrator, it is not rebuilt when the temperature changes.
            /// </summary>
            private AlignMatrix AlignmentMatrix = new AlignMatrix();

            /// <summary>
            /// Needs Temperature, Angle and eight X/Y pairs under Tilt.{index}.{Axis}.{0|1}. The
            /// matrix is built once at parse time and does not change with temperature.
            /// </summary>
            public override bool Parse(Dictionary<string, string> keys, int index)
            {
                // Unlike AccelCalibrate_CalPoint, only one record per entry is read, with no point
                // count and no segments.
                caldata caldata = new caldata();

                if (!GetValue_double(keys, string.Format("Tilt.{0}.Temperature", index), out caldata.Temperature)) return false;
                if (!GetValue_double(keys, string.Format("Tilt.{0}.Angle", index), out caldata.Angle)) return false;

                if (!GetXY(keys, index, "X-", 0, out caldata.XM_0_X, out caldata.XM_0_Y)) return false;
                if (!GetXY(keys, index, "X+", 0, out caldata.XP_0_X, out caldata.XP_0_Y)) return false;
                if (!GetXY(keys, index, "Y-", 0, out caldata.YM_0_X, out caldata.YM_0_Y)) return false;
                if (!GetXY(keys, index, "Y+", 0, out caldata.YP_0_X, out caldata.YP_0_Y)) return false;
                if (!GetXY(keys, index, "X-", 1, out caldata.XM_10_X, out caldata.XM_10_Y)) return false;
                if (!GetXY(keys, index, "X+", 1, out caldata.XP_10_X, out caldata.XP_10_Y)) return false;
                if (!GetXY(keys, index, "Y-", 1, out caldata.YM_10_X, out caldata.YM_10_Y)) return false;
                if (!GetXY(keys, index, "Y+", 1, out caldata.YP_10_X, out caldata.YP_10_Y)) return false;

                AlignmentMatrix.BuildMatrix(caldata);

                return true;
            }
            private bool GetXY(Dictionary<string, string> keys, int index, string Axis, int Angle, out double X, out double Y)
            {
                X = 0.0;
                Y = 0.0;

                double[] Vals;
                // For example, index 1, axis "X+" and position 0 read the key "Tilt.1.X+.0", whose
                // value might be "120, -4". Exactly two numbers are required.
                if (!GetValue_double(keys, string.Format("Tilt.{0}.{1}.{2}", index, Axis, Angle), out Vals)) return false;

                if (Vals.Length != 2) return false;

                X = Vals[0];
                Y = Vals[1];
                return true;
            }
            public override void Calibrate(RawSample RawData, Sample CalData)
            {
                // TiltValid is not checked against TemperatureValid. The gain correction uses
                // whatever _Temperature holds, which is 0 °C when the sample carried no
                // temperature.
                if (RawData.TiltValid)
                {
                    AlignmentMatrix.CalibrateData(RawData._Temperature, RawData._Tilt_X, RawData._Tilt_Y,
                        out CalData._Tilt_X, out CalData._Tilt_Y);
                }
            }
        }
        /// <summary>
        /// Request payload for both memory-read codes (scratchpad and calibration): version 1, then
        /// the address and the count.
        /// </summary>
        internal class MemoryReadCommand : CommandBase
        {
            private uint _Address = 0;

            public uint Address
            {
                get { return _Address; }
                set { _Address = value; }
            }

            private uint _Count = 0;

            public uint Count
            {
                get { return _Count; }
                set { _Count = value; }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Address = {0}\n", _Address);
                sb.AppendFormat("Count   = {0}\n", _Count);

                return sb.ToString();
            }

            internal override int PacketDecode(byte[] data, int idx)
            {
                throw new CXException("MemoryReadCommand.PacketDecode: Packet decoding not supported.");
            }

            internal override byte[] PacketEncode()
            {
                PacketEncoder pe = new PacketEncoder();
                pe.Add((byte)1);
                pe.Add(_Address);
                pe.Add(_Count);
                return pe.ToArray();
            }
        }
        /// <summary>
        /// Reply to either memory-read code. It has no version byte and takes every byte from idx
        /// to the end of data as the payload.
        /// </summary>
        internal class MemoryReadResponse : CommandBase
        {
            private byte[] _Data = new byte[0];

            public byte[] Data
            {
                get { return _Data; }
                set { _Data = value; }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Data.Length = {0}\n", _Data.Length);

                return sb.ToString();
            }

            internal override int PacketDecode(byte[] data, int idx)
            {
                // The count is whatever remains after idx. The number of bytes requested is not
                // compared with it here.
                int Count = data.Length - idx;

                PacketDecoder PD = new PacketDecoder();

                if (!PD.SetData(data, idx, Count))
                    throw new CXException("MemoryReadResponse.PacketDecode: Invalid packet data length.");

                _Data = PD.Extract_U8Array(Count);

                return Count;
            }

            internal override byte[] PacketEncode()
            {
                throw new CXException("MemoryReadResponse.PacketEncode: Packet encoding not supported.");
            }
        }
        /// <summary>
        /// Request payload for scratchpad writes: version 1, the address, the data length and then
        /// the data bytes.
        /// </summary>
        internal class MemoryWriteCommand : CommandBase
        {
            private uint _Address = 0;

            public uint Address
            {
                get { return _Address; }
                set { _Address = value; }
            }
            private byte[] _Data = new byte[0];

            public byte[] Data
            {
                get { return _Data; }
                set { _Data = value; }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("Address     = {0}\n", _Address);
                sb.AppendFormat("Data.Length = {0}\n", _Data.Length);

                return sb.ToString();
            }

            internal override int PacketDecode(byte[] data, int idx)
            {
                throw new CXException("MemoryWriteCommand.PacketDecode: Packet decoding not supported.");
            }

            internal override byte[] PacketEncode()
            {
                PacketEncoder pe = new PacketEncoder();
                pe.Add((byte)1);
                pe.Add(_Address);
                pe.Add((uint)_Data.Length);
                pe.Add(_Data);

                return pe.ToArray();
            }
        }
        /// <summary>
        /// Uncalibrated sample produced by RawSampleParser. The fields are internal so the parser
        /// can fill them, and the public API exposes them read-only.
        /// </summary>
        public class RawSample
        {
            internal ulong _SampleNumber = 0;
            internal DateTime _TimeStamp = DateTime.UtcNow;
            /// <summary>
            /// True for samples synthesized to fill a counter gap. CalibrateSample copies it into
            /// Sample.Reconstructed.
            /// </summary>
            internal bool _Missing = false;
            internal UInt16 _PacketCount = 0;

            internal bool _AccelerationValid = false;
            /// <summary>
            /// Unsigned 16-bit readings held in uint, with bits 7 and 15 already restored by the
            /// parser.
            /// </summary>
            internal uint _Acceleration_X = 0;
            internal uint _Acceleration_Y = 0;
            internal uint _Acceleration_Z = 0;

            internal bool _TiltValid = false;
            /// <summary>
            /// Signed values after TiltFixSign: either a sign-extended 22-bit reading or one of the
            /// two limits.
            /// </summary>
            internal int _Tilt_X = 0;
            internal int _Tilt_Y = 0;

            internal bool _TemperatureValid = false;
            /// <summary>
            /// In degrees Celsius, in steps of 1/16 °C, taken from the packet. Gap-filled samples
            /// copy the last value, so it may be older than the sample.
            /// </summary>
            internal double _Temperature = 0.0;

            public ulong SampleNumber
            {
                get { return _SampleNumber; }
            }
            public DateTime TimeStamp
            {
                get { return _TimeStamp; }
            }
            public bool Missing
            {
                get { return _Missing; }
            }
            public bool AccelerationValid
            {
                get { return _AccelerationValid; }
            }
            public uint Acceleration_X
            {
                get { return _Acceleration_X; }
            }
            public uint Acceleration_Y
            {
                get { return _Acceleration_Y; }
            }
            public uint Acceleration_Z
            {
                get { return _Acceleration_Z; }
            }
            public bool TiltValid
            {
                get { return _TiltValid; }
            }
            public int Tilt_X
            {
                get { return _Tilt_X; }
            }
            public int Tilt_Y
            {
                get { return _Tilt_Y; }
            }
            public bool TemperatureValid
            {
                get { return _TemperatureValid; }
            }
            public double Temperature
            {
                get { return _Temperature; }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("SampleNumber      = {0}\n", _SampleNumber);
                sb.AppendFormat("TimeStamp         = {0}\n", _TimeStamp);
                sb.AppendFormat("Missing           = {0}\n", _Missing);

                if (_AccelerationValid)
                {
                    sb.AppendFormat("Acceleration_X    = {0}\n", _Acceleration_X);
                    sb.AppendFormat("Acceleration_Y    = {0}\n", _Acceleration_Y);
                    sb.AppendFormat("Acceleration_Z    = {0}\n", _Acceleration_Z);
                }
                if (_TiltValid)
                {
                    sb.AppendFormat("Tilt_X            = {0}\n", _Tilt_X);
                    sb.AppendFormat("Tilt_Y            = {0}\n", _Tilt_Y);
                }
                if (_TemperatureValid)
                {
                    sb.AppendFormat("Temperature       = {0}\n", _Temperature);
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Rebuilds RawSample objects from the device's 7-bit-clean sample byte stream. It checks
        /// packets, fills in dropped ones and gives each sample a sequence number and a timestamp.
        /// </summary>
        internal class RawSampleParser
        {
            /// <summary>
            /// Reset overwrites T0 with the current time, so StartTime is lost unless SetT0 is
            /// called after Reset. Timestamps already given out are not changed.
            /// </summary>
            public void SetT0(DateTime StartTime)
            {
                T0 = StartTime;
            }

            /// <summary>
            /// Frames are queued by reference and parsed only when GetSample is called.
            /// </summary>
            public void Add(byte[] Data)
            {
                FrameData.Add(Data);
            }
            /// <summary>
            /// Clears all framing, counter, hold-over and queue state. The next packet then becomes
            /// the new baseline, with sample number 0 at the current UTC time.
            /// </summary>
            public void Reset()
            {
                FrameData.Clear();
                FramePtr = 0;

                T0 = DateTime.UtcNow;

                SampleNumber = 0;

                SampleGood = false;
                LastPacketCount = 0;
                LastAccelX = 0;
                LastAccelY = 0;
                LastAccelZ = 0;

                LastTiltSampleNumber = 0;
                TiltOk = false;
                LastTiltX = 0;
                LastTiltY = 0;

                LastTempSampleNumber = 0;
                TempOk = false;
                LastTemp = 0;

                WaitingForTemp.Clear();
                Done.Clear();

                PacketPtr = 0;
            }
            /// <summary>
            /// Returns null for a short packet, a bad checksum or a size that does not fit the
            /// header flags. A RawSample comes back only if every check passes.
            /// </summary>
            private RawSample ProcessPacket(byte[] data, int Count)
            {
                RawSample Sample = new RawSample();

                // Four bytes is the smallest packet: a header, a two-byte counter and a checksum.
                // Anything shorter is dropped.
                if (Count < 4)
                {
                    SRDebug.DebugPrint(1, "RawSampleParser.ProcessPacket: Count = {0}", Count);
                    return null;
                }

                // The checksum is the byte sum, wrapping mod 256, of everything except the last
                // byte. Only its low 7 bits are compared, because the checksum byte itself must
                // keep bit 7 clear.
                byte Checksum = 0;
                for (int i = 0; i < Count - 1; i++)
                    Checksum += data[i];


                if ((Checksum & (0x7F)) != data[Count - 1])
                {
                    SRDebug.DebugPrint(1, "RawSampleParser.ProcessPacket: checksum {0:X2} {1:X2}", Checksum, data[Count - 1]);
                    return null;
                }

                // Header bits 0, 1 and 2 say which sections follow, and the sections are read in
                // that order: acceleration, tilt, temperature.
                bool AccelPresent = !((data[0] & 0x01) == 0);
                bool TiltPresent = !((data[0] & 0x02) == 0);
                bool TempPresent = !((data[0] & 0x04) == 0);

                // PacketSize excludes the header byte at data[0] and the checksum byte. It is the
                // 2 counter bytes plus each section present, counted in bytes: 7 for acceleration
                // (3 × U16 plus an extra byte), 7 for tilt (2 × U24 plus an extra byte) and 2 for
                // temperature.
                int PacketSize = 3;		// MSB plus count bytes
                // For example, with all three flags set, PacketSize is 3 + 7 + 7 + 2 = 19.
                if (AccelPresent) PacketSize += 7;
                if (TiltPresent) PacketSize += 7;
                if (TempPresent) PacketSize += 2;

                PacketDecoder p = new PacketDecoder();

                // Decoding starts at index 1, just after the header byte.
                if (!p.SetData(data, 1, PacketSize))
                {
                    SRDebug.DebugPrint(1, "RawSampleParser.ProcessPacket: Decode {0} {1} {2} {3}", PacketSize, AccelPresent, TiltPresent, TempPresent);
                    return null;
                }

                // The first two bytes after the header byte hold a 15-bit packet counter, and
                // ParsePacket uses it to detect dropped packets.
                Sample._PacketCount = p.Extract_U15();

                if (AccelPresent)
                {
                    // For example, a raw X of 0x1234 with exdata 0x09 (bits 0x01 and 0x08) becomes
                    // 0x1234 | 0x8000 | 0x80 = 0x92B4.
                    Sample._Acceleration_X = p.Extract_U16();
                    Sample._Acceleration_Y = p.Extract_U16();
                    Sample._Acceleration_Z = p.Extract_U16();
                    byte exdata = p.Extract_U8();
                    // Each 16-bit axis comes in with bits 7 and 15 missing, because every byte
                    // after the header keeps its top bit clear (see ParseByte). The extra byte
                    // supplies those bits: 0x01, 0x02 and 0x04 give bit 15 of X, Y and Z, and
                    // 0x08, 0x10 and 0x20 give bit 7.
                    if ((exdata & 0x01) != 0) Sample._Acceleration_X |= 0x008000;
                    if ((exdata & 0x08) != 0) Sample._Acceleration_X |= 0x000080;
                    if ((exdata & 0x02) != 0) Sample._Acceleration_Y |= 0x008000;
                    if ((exdata & 0x10) != 0) Sample._Acceleration_Y |= 0x000080;
                    if ((exdata & 0x04) != 0) Sample._Acceleration_Z |= 0x008000;
                    if ((exdata & 0x20) != 0) Sample._Acceleration_Z |= 0x000080;
                    Sample._AccelerationValid = true;
                }
                if (TiltPresent)
                {
                    // Each tilt word is 24 bits wide. Its top bit, bit 23, is restored below and
                    // later tested by TiltFixSign as the negative-limit flag.
                    uint Tilt_X = p.Extract_U24();
                    uint Tilt_Y = p.Extract_U24();
                    byte exdata = p.Extract_U8();
                    // Tilt words have their bits 7, 15 and 23 restored from the extra byte. For X
                    // these come from 0x10, 0x04 and 0x01, and for Y from 0x20, 0x08 and 0x02.
                    // This must happen before TiltFixSign, which reads bit 23.
                    if ((exdata & 0x01) != 0) Tilt_X |= 0x800000;
                    if ((exdata & 0x04) != 0) Tilt_X |= 0x008000;
                    if ((exdata & 0x10) != 0) Tilt_X |= 0x000080;
                    if ((exdata & 0x02) != 0) Tilt_Y |= 0x800000;
                    if ((exdata & 0x08) != 0) Tilt_Y |= 0x008000;
                    if ((exdata & 0x20) != 0) Tilt_Y |= 0x000080;

                    Sample._Tilt_X = TiltFixSign(Tilt_X);
                    Sample._Tilt_Y = TiltFixSign(Tilt_Y);
                    Sample._TiltValid = true;
                }
                if (TempPresent)
                {
                    UInt16 t = p.Extract_U15();
                    // The temperature is 12-bit two's complement. Bit 11 is extended into the top
                    // nibble, and the result is scaled by 1/16 °C. For example, 0x0FF0 becomes
                    // 0xFFF0, which is -16, giving -1.0 °C.
                    if ((t & 0x0800) != 0) t |= 0xF000;
                    // Casting to short makes the sign-extended value negative before it is scaled.
                    // Without the cast, 0xFFF0 would give +4095 °C instead of −1 °C.
                    Sample._Temperature = (short)t / 16.0;
                    Sample._TemperatureValid = true;
                }
                return Sample;
            }

            /// <summary>
            /// Turns a 24-bit tilt word into a signed 32-bit value. Bit 22 set means the reading is
            /// forced to the positive limit 0x3FFFFF. Otherwise bit 23 set means it is forced to
            /// the negative limit. Otherwise bit 21 is the sign of a 22-bit two's-complement value
            /// and is extended through bit 31. For example, 0x200001 becomes 0xFFE00001, which is
            /// -2097151.
            /// </summary>
            private int TiltFixSign(uint Data)
            {
                // The positive limit is tested first, so a word with both bits 22 and 23 set comes
                // out as 0x3FFFFF.
                bool PositiveLimit = ((Data & 0x400000) != 0);
                bool NegativeLimit = ((Data & 0x800000) != 0);

                uint Data32 = 0;

                if (PositiveLimit)
                    Data32 = 0x3FFFFF;
                else if (NegativeLimit)
                    Data32 = 0xFFC00000;
                else if ((Data & 0x200000) == 0)
                    Data32 = (0x3FFFFF & Data);
                else
                    Data32 = (0x3FFFFF & Data) | 0xFFC00000;

                return (Int32)Data32;
            }

            /// <summary>
            /// Decodes one complete packet, measures any gap in the packet counter, fills the gap
            /// with synthesized samples, numbers and timestamps everything, and queues it. Samples
            /// are released one at a time from Done.
            /// </summary>
            private RawSample ParsePacket(byte[] Data, int Count)
            {
                RawSample Sample = ProcessPacket(Data, Count);
                if (Sample != null)
                {
                    ushort Missed = 0;

                    // The first good packet after Reset only sets the baseline, so no gap is ever
                    // counted for it.
                    if (!SampleGood)
                        SampleGood = true;
                    else
                    {
                        // The counter cycles through 0..0x3FFF. The expected value wraps to 0
                        // after 0x3FFF, and a gap that crosses the wrap is measured across it. For
                        // example, if 0x3FFE is expected and 2 arrives, the gap is 2 + 0x4000 -
                        // 0x3FFE = 4.
                        LastPacketCount += 1;
                        if (LastPacketCount > 0X3FFF)
                            LastPacketCount = 0;

                        if (LastPacketCount != Sample._PacketCount)
                        {
                            if (Sample._PacketCount < LastPacketCount)
                                Missed = (UInt16)(Sample._PacketCount + 0x4000 - LastPacketCount);
                            else
                                Missed = (UInt16)(Sample._PacketCount - LastPacketCount);
                        }
                    }
                    if (Missed > 0)
                        SRDebug.DebugPrint(1, "RawSampleParser.ParsePacket: Missed {0} {1} {2}", Missed, Sample._PacketCount, LastPacketCount);
                    // The counter baseline moves to the received value even after a gap, so the
                    // next packet is compared with this one.
                    LastPacketCount = Sample._PacketCount;

                    // Now recover missing samples
                    for (int i = 0; i < Missed; i++)
                    {
                        // Each synthesized sample takes the next sample number and time slot and
                        // repeats the last acceleration reading.
                        RawSample Recovered = new RawSample();

                        Recovered._SampleNumber = SampleNumber++;
                        Recovered._Missing = true;
                        Recovered._TimeStamp = ComputeTimeStamp(Recovered._SampleNumber);
                        Recovered._Acceleration_X = LastAccelX;
                        Recovered._Acceleration_Y = LastAccelY;
                        Recovered._Acceleration_Z = LastAccelZ;
                        Recovered._AccelerationValid = true;

                        // Tilt is repeated only when exactly 200 sample numbers (0.1 s) have
                        // passed since the last tilt. For example, if the last tilt was at sample
                        // 100, the recovered sample 300 gets it. Temperature does the same every
                        // 2000 sample numbers (1 s).
                        if (TiltOk && (Recovered._SampleNumber - LastTiltSampleNumber) == 200)
                        {
                            LastTiltSampleNumber = Recovered._SampleNumber;
                            Recovered._Tilt_X = LastTiltX;
                            Recovered._Tilt_Y = LastTiltY;
                            Recovered._TiltValid = true;
                        }
                        if (TempOk && (Recovered._SampleNumber - LastTempSampleNumber) == 2000)
                        {
                            LastTempSampleNumber = Recovered._SampleNumber;
                            Recovered._Temperature = LastTemp;
                            Recovered._TemperatureValid = true;
                        }
                        // Samples are held back until the first temperature arrives, so that every
                        // sample released before then can be given that temperature.
                        if (TempOk) Done.Enqueue(Recovered);
                        else WaitingForTemp.Enqueue(Recovered);
                    }

                    // Now process the new sample
                    Sample._SampleNumber = SampleNumber++;
                    // The numbers run on from the recovered samples, so the numbering stays
                    // continuous across the gap.
                    Sample._TimeStamp = ComputeTimeStamp(Sample._SampleNumber);
                    // Copied even when the packet had no acceleration section, so later gap fills
                    // may repeat zeros.
                    LastAccelX = Sample._Acceleration_X;
                    LastAccelY = Sample._Acceleration_Y;
                    LastAccelZ = Sample._Acceleration_Z;
                    // Tilt and temperature timing are tracked separately. Each also sets its Ok
                    // flag, which enables repetition into later gaps.
                    if (Sample.TiltValid)
                    {
                        LastTiltX = Sample._Tilt_X;
                        LastTiltY = Sample._Tilt_Y;
                        LastTiltSampleNumber = Sample._SampleNumber;
                        TiltOk = true;
                    }
                    if (Sample.TemperatureValid)
                    {
                        LastTemp = Sample.Temperature;
                        LastTempSampleNumber = Sample._SampleNumber;
                        // The first valid temperature stamps every queued sample with this value
                        // and releases them in their original order, ahead of the current sample.
                        if (!TempOk)
                        {
                            while (WaitingForTemp.Count > 0)
                            {
                                RawSample t = WaitingForTemp.Dequeue();
                                t._Temperature = LastTemp;
                                Done.Enqueue(t);
                            }
                        }
                        TempOk = true;
                    }
                    // This sample is queued behind every recovered sample from this packet, so
                    // Done releases them in sample-number order.
                    if (TempOk) Done.Enqueue(Sample);
                    else WaitingForTemp.Enqueue(Sample);
                }
                // At most one sample is returned per packet, even when gap recovery queued
                // several. The rest stay in Done and come out on later calls.
                return (Done.Count > 0) ? Done.Dequeue() : null;
            }

            /// <summary>
            /// Sample numbers map directly onto time from T0, not onto when the bytes arrived.
            /// </summary>
            private DateTime ComputeTimeStamp(ulong SampleNumber)
            {
                // Each sample is 5000 ticks (0.5 ms) after T0. For example, sample 2000 is stamped
                // T0 + 1 s.
                TimeSpan ts = new TimeSpan(5000 * (long)SampleNumber);

                return T0.Add(ts);
            }

            /// <summary>
            /// Bytes with bit 7 set start a new packet. The packet collected so far is parsed when
            /// the next start byte arrives, so the last packet in a stream is held until more data
            /// comes. Bytes beyond the 50-byte buffer are dropped silently, and the checksum then
            /// rejects the truncated packet.
            /// </summary>
            private RawSample ParseByte(byte Data)
            {
                RawSample sample = null;

                if ((Data & 0x80) != 0)
                {
                    // Packet Start
                    if (PacketPtr > 0)
                    {
                        sample = ParsePacket(Packet, PacketPtr);
                        PacketPtr = 0;
                    }
                    if (PacketPtr < Packet.Length)
                    {
                        // The start byte always lands at Packet[0], because PacketPtr was just
                        // reset to 0. ProcessPacket reads the header flags from that byte.
                        Packet[PacketPtr++] = Data;
                    }
                }
                else
                {
                    if( PacketPtr < Packet.Length )
                        Packet[PacketPtr++] = Data;
                }
                return sample;
            }

            /// <summary>
            /// Feeds queued frame bytes through the packet parser and returns the first sample
            /// produced, or null once every frame is used up. FramePtr moves past the byte that
            /// completed the sample, so the next call resumes exactly where this one stopped.
            /// </summary>
            public RawSample GetSample()
            {
                while (FrameData.Count > 0)
                {
                    // FramePtr indexes into the frame at the head of FrameData. A frame is removed
                    // only after all its bytes have gone through ParseByte.
                    while (FramePtr < FrameData[0].Length)
                    {
                        RawSample sample = ParseByte(FrameData[0][FramePtr]);
                        if (sample != null)
                        {
                            FramePtr += 1;
                            return sample;
                        }
                        FramePtr += 1;
                    }
                    // Removing the used frame and resetting FramePtr keeps FramePtr valid for the
                    // next frame.
                    FrameData.RemoveAt(0);
                    FramePtr = 0;
                }
                return null;
            }

            /// <summary>
            /// Payload arrays queued by Add and consumed from the front by GetSample.
            /// </summary>
            private List<byte[]> FrameData = new List<byte[]>();
            private int FramePtr = 0;

            private DateTime T0 = DateTime.UtcNow;
            /// <summary>
            /// The next sample number to assign. It rises by one for each real or recovered sample
            /// and restarts at 0 on Reset.
            /// </summary>
            private ulong SampleNumber = 0;

            /// <summary>
            /// False until the first good packet after Reset. The gap check is skipped for that
            /// packet.
            /// </summary>
            private bool SampleGood = false;
            /// <summary>
            /// The counter of the last good packet, used to compute the expected next counter.
            /// </summary>
            private UInt16 LastPacketCount = 0;
            private uint LastAccelX = 0;
            private uint LastAccelY = 0;
            private uint LastAccelZ = 0;

            /// <summary>
            /// The sample number and values of the latest tilt reading, used to decide when
            /// recovered samples repeat it.
            /// </summary>
            private ulong LastTiltSampleNumber = 0;
            private bool TiltOk = false;
            private int LastTiltX = 0;
            private int LastTiltY = 0;

            /// <summary>
            /// The sample number and value of the latest temperature. TempOk also decides whether
            /// new samples go to Done or to WaitingForTemp.
            /// </summary>
            private ulong LastTempSampleNumber = 0;
            private bool TempOk = false;
            private double LastTemp = 0.0;

            /// <summary>
            /// WaitingForTemp holds samples produced before the first temperature. Done holds
            /// samples ready to be returned by ParsePacket.
            /// </summary>
            private Queue<RawSample> WaitingForTemp = new Queue<RawSample>();
            private Queue<RawSample> Done = new Queue<RawSample>();

            /// <summary>
            /// Holds one packet in progress. PacketPtr counts the bytes stored, and bytes past 50
            /// are dropped.
            /// </summary>
            private byte[] Packet = new byte[50];
            private int PacketPtr = 0;
        }
        /// <summary>
        /// Calibrated sample returned by GetSamples. Acceleration and tilt are whatever the
        /// configured calibrators produce, and temperature is copied from the raw sample.
        /// </summary>
        public class Sample
        {
            internal ulong _SampleNumber = 0;
            internal DateTime _TimeStamp = DateTime.UtcNow;
            internal bool _Reconstructed = false;

            internal bool _AccelerationValid = false;
            internal double _Acceleration_X = 0;
            internal double _Acceleration_Y = 0;
            internal double _Acceleration_Z = 0;

            internal bool _TiltValid = false;
            internal double _Tilt_X = 0;
            internal double _Tilt_Y = 0;

            internal bool _TemperatureValid = false;
            internal double _Temperature = 0;

            public ulong SampleNumber
            {
                get { return _SampleNumber; }
            }
            public DateTime TimeStamp
            {
                get { return _TimeStamp; }
            }
            public bool Reconstructed
            {
                get { return _Reconstructed; }
            }
            public bool AccelerationValid
            {
                get { return _AccelerationValid; }
            }
            public double Acceleration_X
            {
                get { return _Acceleration_X; }
            }
            public double Acceleration_Y
            {
                get { return _Acceleration_Y; }
            }
            public double Acceleration_Z
            {
                get { return _Acceleration_Z; }
            }
            public bool TiltValid
            {
                get { return _TiltValid; }
            }
            public double Tilt_X
            {
                get { return _Tilt_X; }
            }
            public double Tilt_Y
            {
                get { return _Tilt_Y; }
            }
            public bool TemperatureValid
            {
                get { return _TemperatureValid; }
            }
            public double Temperature
            {
                get { return _Temperature; }
            }
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("SampleNumber      = {0}\n", _SampleNumber);
                sb.AppendFormat("TimeStamp         = {0}\n", _TimeStamp);
                sb.AppendFormat("Reconstructed     = {0}\n", _Reconstructed);

                if (_AccelerationValid)
                {
                    sb.AppendFormat("Acceleration_X    = {0}\n", _Acceleration_X);
                    sb.AppendFormat("Acceleration_Y    = {0}\n", _Acceleration_Y);
                    sb.AppendFormat("Acceleration_Z    = {0}\n", _Acceleration_Z);
                }
                if (_TiltValid)
                {
                    sb.AppendFormat("Tilt_X            = {0}\n", _Tilt_X);
                    sb.AppendFormat("Tilt_Y            = {0}\n", _Tilt_Y);
                }
                if (_TemperatureValid)
                {
                    sb.AppendFormat("Temperature       = {0}\n", _Temperature);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Encode-only request shared by sensor and main firmware updates: version 1, a status
        /// byte, the U32 data length and the data.
        /// </summary>
        internal class FirmwareUpdateCommand : CommandBase
        {
            public bool StartFlag = false;
            public bool FinishFlag = false;
            public byte[] Data = new byte[0];

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendFormat("StartFlag   = {0}\n", StartFlag);
                sb.AppendFormat("FinishFlag  = {0}\n", FinishFlag);
                sb.AppendFormat("Data.Length = {0}\n", Data != null ? Data.Length : 0);

                return sb.ToString();
            }

            internal override int PacketDecode(byte[] data, int idx)
            {
                throw new CXException("FirmwareUpdateCommand.PacketDecode: Packet decoding not supported.");
            }

            internal override byte[] PacketEncode()
            {
                byte Status = 0x00;

                // Bit 0x01 marks the first chunk and 0x02 the last. A single-chunk image sends
                // 0x03.
                if (StartFlag) Status |= 0x01;
                if (FinishFlag) Status |= 0x02;

                PacketEncoder pe = new PacketEncoder();
                pe.Add((byte)1);
                pe.Add(Status);
                pe.Add((UInt32)Data.Length);
                // Data.Length is read before the null check, so a null Data throws on the line
                // above.
                if (Data != null) pe.Add(Data);

                return pe.ToArray();
            }
        }




        /// <summary>
        /// Parsed calibration is cached. Failure returns null without caching, so the next call
        /// retries the read.
        /// </summary>
        internal DeviceCalibration GetDeviceCalibration()
        {
            DeviceCalibration Cal = null;

            // The cache key "DeviceCalibration" identifies the parsed object, so every caller
            // shares the same instance and its calibrator state.
            Cal = _ResponseCache.GetCachedResponse("DeviceCalibration") as DeviceCalibration;

            if (Cal != null)
                return Cal;

            Cal = new DeviceCalibration();

            string cal = GetCalibration();
            // A missing, corrupt or unparsable calibration gives null. GetSamples and
            // GetCalibrationDate turn that into an exception.
            if (cal == null || !Cal.ParseCalibration(cal))
                return null;

            _ResponseCache.SetCachedResponse("DeviceCalibration", Cal);

            return Cal;
        }

        /// <summary>
        /// Reads the calibration through the cache, so the first call may trigger the full
        /// calibration memory read.
        /// </summary>
        public string GetCalibrationDate()
        {
            DeviceCalibration Cal = GetDeviceCalibration();
            if (Cal == null)
                throw new CXException("GetCalibrationDate: Could not get device calibration.");
            return Cal.CalibrationDate;
        }

        /// <summary>
        /// SendCommand returns a decoded LoginResponse, and only its Status is passed on. Name is
        /// the label passed to SendCommand along with the command.
        /// </summary>
        internal LoginStatus Login(LoginCommand Command, string Name)
        {
            return SendCommand<LoginResponse>(CMD_LOGIN, Command, Name, false).Status;
        }

        /// <summary>
        /// Casts the public user choice to LoginCommand.LoginUser; the two enums share their
        /// numeric values.
        /// </summary>
        public LoginStatus Login(LoginUserID UserID, string Password)
        {
            LoginCommand lc = new LoginCommand();
            lc.UserID = (LoginCommand.LoginUser)UserID;
            lc.Password = Password;
            return Login(lc, "Login");
        }

        /// <summary>
        /// Logging out is a login as Guest with an empty password, sent with the label "Logout".
        /// </summary>
        public LoginStatus Logout()
        {
            LoginCommand lc = new LoginCommand();
            lc.UserID = LoginCommand.LoginUser.Guest;
            lc.Password = "";
            return Login(lc, "Logout");
        }

        /// <summary>
        /// A single parser shared by StreamFlush, StreamEnable and GetRawSamples. Its counters and
        /// queues carry over between GetRawSamples calls until one of the first two resets it.
        /// </summary>
        RawSampleParser SampleParser = new RawSampleParser();

        public bool StreamFlush()
        {
            // Only StreamFlush checks the connection. StreamEnable runs the same clearing steps
            // without it.
            if (!IsConnected())
                throw new CXException("StreamFlush: Device not connected.");

            // Pending frames are pulled and discarded so the parser starts from a clean state.
            ReceiveSampleQ();
            ResetSampleBuffer();
            SampleParser.Reset();
            return true;
        }
        internal bool StreamEnable(StreamEnableCommand.SampleMode Mode)
        {
            StreamEnableCommand cmd = new StreamEnableCommand();
            cmd.Enable = true;
            cmd.Mode = Mode;

            // Old samples are discarded before streaming is turned on, so sample numbers and
            // timestamps restart with the new stream.
            ReceiveSampleQ();
            ResetSampleBuffer();
            SampleParser.Reset();
            return SendCommand<BoolResponse>(CMD_STREAMENABLE, cmd, "StreamEnable", false).Result;
        }

        public bool StreamEnable()
        {
            return StreamEnable(StreamEnableCommand.SampleMode.Normal);
        }

        /// <summary>
        /// The parser is not reset here, so samples already buffered stay available to
        /// GetRawSamples after streaming stops.
        /// </summary>
        public bool StreamDisable()
        {
            StreamEnableCommand cmd = new StreamEnableCommand();
            cmd.Enable = false;
            
            return SendCommand<BoolResponse>(CMD_STREAMENABLE, cmd, "StreamDisable", false).Result;
        }

        /// <summary>
        /// Uses the SendCommand overload without a payload and returns the decoded DeviceStatus
        /// itself.
        /// </summary>
        public DeviceStatus GetDeviceStatus()
        {
            return SendCommand<DeviceStatus>(CMD_GETDEVICESTATUS, "GetDeviceStatus", false);
        }

        public UInt32 ScratchPadSize()
        {
            return 0x10000;
        }

        /// <summary>
        /// Start time of the last SetScratchPad call, in local time. MinValue means the first call
        /// never waits.
        /// </summary>
        DateTime ScratchWriteTime = DateTime.MinValue;

        /// <summary>
        /// Writes are spaced at least 2 s apart per call, measured from the previous call's start.
        /// Data is sent in chunks of at most 8192 bytes at consecutive addresses, and the first
        /// failed chunk stops the write.
        /// </summary>
        public bool SetScratchPad(UInt32 Address, byte[] Data)
        {
            // Added to throttle device
            TimeSpan ts = DateTime.Now - ScratchWriteTime;
            // For example, a call made 0.5 s after the previous one sleeps about 1500 ms before
            // sending.
            if (ts.TotalSeconds < 2.0)
            {
                System.Threading.Thread.Sleep((int)((2.0 - ts.TotalSeconds) * 1000));
            }
            ScratchWriteTime = DateTime.Now;

            // A zero-length array goes through this branch and is sent as one empty chunk.
            if (Data.Length <= 8192)
                return ScratchPadWriteChunk(Address, Data);

            int i = 0;
            while (i < Data.Length)
            {
                // For example, 20000 bytes at 0x100 go out as 8192 bytes at 0x100, 8192 at 0x2100
                // and 3616 at 0x4100.
                byte[] data = new byte[Math.Min(Data.Length - i, 8192)];
                Array.Copy(Data, i, data, 0, data.Length);

                if (!ScratchPadWriteChunk(Address, data))
                    return false;

                i += data.Length;
                Address += (uint)data.Length;
            }
            return true;
        }

        /// <summary>
        /// One write command for the scratchpad code. The BoolResponse Result tells whether the
        /// device accepted the chunk.
        /// </summary>
        private bool ScratchPadWriteChunk(UInt32 Address, byte[] Data)
        {
            MemoryWriteCommand cmd = new MemoryWriteCommand();
            cmd.Address = Address;
            cmd.Data = Data;
            return SendCommand<BoolResponse>(CMD_SETSCRATCHPAD, cmd, "SetScratchPad", false).Result;
        }

        /// <summary>
        /// The configuration object is encoded by its own PacketEncode, which throws on an invalid
        /// address before anything is sent.
        /// </summary>
        public bool SetDeviceConfiguration(DeviceConfiguration Config)
        {
            return SendCommand<BoolResponse>(CMD_SETCONFIGURATION, Config, "SetDeviceConfiguration", false).Result;
        }


        public DeviceConfiguration GetDeviceConfiguration()
        {
            DeviceConfiguration c = SendCommand<DeviceConfiguration>(CMD_GETCONFIGURATION, "GetDeviceConfiguration", false);
            // An empty reply leaves Valid false and returns null instead of a configuration with
            // default values.
            return c.Valid ? c : null;
        }

        /// <summary>
        /// Sends no payload. It uses the same SendCommand overload as GetDeviceStatus, but with
        /// true as its last argument.
        /// </summary>
        public bool DeviceReboot()
        {
            return SendCommand<BoolResponse>(CMD_REBOOT, "DeviceReboot", true).Result;
        }

        /// <summary>
        /// Reads in chunks of at most 8192 bytes. Any empty chunk reply makes the whole result
        /// empty.
        /// </summary>
        public byte[] GetScratchPad(UInt32 Address, UInt32 Count)
        {
            if (Count <= 8192)
                return ScratchPadReadChunk(Address, Count);

            // For example, a Count of 10000 is read as 8192 bytes and then 1808. A shorter reply
            // advances by its actual length, and the loop asks for the rest.
            byte[] Data = new byte[Count];

            int i = 0;
            while (i < Count)
            {
                byte[] data = ScratchPadReadChunk(Address, (UInt32)Math.Min(Count - i, 8192));
                if (data.Length == 0) return new byte[0];

                Array.Copy(data, 0, Data, i, data.Length);

                i += data.Length;
                Address += (uint)data.Length;
            }
            return Data;
        }

        /// <summary>
        /// Scratchpad reads share MemoryReadCommand with calibration reads and differ only in the
        /// command code.
        /// </summary>
        private byte[] ScratchPadReadChunk(UInt32 Address, UInt32 Count)
        {
            MemoryReadCommand cmd = new MemoryReadCommand();
            cmd.Address = Address;
            cmd.Count = Count;
            return SendCommand<MemoryReadResponse>(CMD_GETSCRATCHPAD, cmd, "GetScratchPad", false).Data;
        }

        /// <summary>
        /// Sends the image in chunks of at most 8192 bytes. StartFlag is set only on the first
        /// chunk and FinishFlag only on the last. A single chunk carries both flags.
        /// </summary>
        internal bool SensorFirmwareUpdate(byte[] Data)
        {
            FirmwareUpdateCommand cmd = new FirmwareUpdateCommand();

            // A null image returns false before anything is sent. An empty array still goes out as
            // one chunk with both flags set.
            if (Data == null) return false;

            if (Data.Length <= 8192)
            {
                cmd.StartFlag = true;
                cmd.FinishFlag = true;
                cmd.Data = Data;

                return SensorFirmwareUpdate(cmd);
            }

            int i = 0;

            // One command object is reused for every chunk. Only Data and the two flags change
            // between sends.
            cmd.StartFlag = true;

            while (i < Data.Length)
            {
                cmd.Data = new byte[Math.Min(Data.Length - i, 8192)];
                Array.Copy(Data, i, cmd.Data, 0, cmd.Data.Length);

                i += cmd.Data.Length;
                // For example, a 20000-byte image goes out as 8192 bytes (start), 8192 (no flags)
                // and 3616 (finish).
                cmd.FinishFlag = (i >= Data.Length) ? true : false;

                if (!SensorFirmwareUpdate(cmd))
                    return false;

                // Cleared after the first successful send, so later chunks never carry the start
                // flag.
                cmd.StartFlag = false;

            }
            return true;
        }

        private bool SensorFirmwareUpdate(FirmwareUpdateCommand Update)
        {
            return SendCommand<BoolResponse>(CMD_SENSORFIRMWAREUPDATE, Update, "SensorFirmwareUpdate", false).Result;
        }

        /// <summary>
        /// The calibration block starts with an 8-byte header: CRC16 (2), magic 0xBEEF (2) and text
        /// length (4). It is followed by Length bytes of text. The CRC covers bytes 2..Length+7,
        /// that is, the magic, the length and the text. Lengths above 0x80000 are refused.
        /// </summary>
        internal string GetCalibration()
        {

            // get first bytes and make sure that they are valid
            PacketDecoder p = new PacketDecoder();

            // The first read fetches only the 8-byte header, to learn the text length before the
            // full read.
            p.SetData(CalibrationRead(0, 8));

            UInt16 crc16 = p.Extract_U16();
            uint Length;

            if (p.Extract_U16() != 0xBEEF)
                return null;

            Length = p.Extract_U32();
            // This bounds the full read below to at most 0x80000 + 8 bytes.
            if (Length > 0x080000)
                return null;

            // The header is read again as part of the full read, so that the CRC range lines up
            // with offset 2 of this buffer.
            byte[] CalData = CalibrationRead(0, Length + 8);
            if (CalData.Length != Length + 8)
                return null;

            // For example, a Length of 100 reads 108 bytes, and the CRC covers the 106 bytes from
            // offset 2 to offset 107.
            if (crc16 != CRC16.ComputeCRC16(CalData, 2, (int)Length + 6))
                return null;

            // Data is Valid
            p.SetData(CalData, 8, (int)Length);
            // The text starts at offset 8, right after the header, and runs for Length bytes.
            return p.Extract_String((int)Length);
        }
        /// <summary>
        /// Same chunking as GetScratchPad, but sent with the calibration read code. An empty chunk
        /// reply makes the whole result empty, which GetCalibration then rejects on length.
        /// </summary>
        internal byte[] CalibrationRead(UInt32 Address, UInt32 Count)
        {
            if (Count <= 8192)
                return CalibrationReadChunk(Address, Count);

            byte[] Data = new byte[Count];

            int i = 0;
            while (i < Count)
            {
                byte[] data = CalibrationReadChunk(Address, (UInt32)Math.Min(Count - i, 8192));
                if (data.Length == 0) return new byte[0];

                Array.Copy(data, 0, Data, i, data.Length);

                i += data.Length;
                Address += (uint)data.Length;
            }
            return Data;
        }

        private byte[] CalibrationReadChunk(UInt32 Address, UInt32 Count)
        {
            MemoryReadCommand cmd = new MemoryReadCommand();
            cmd.Address = Address;
            cmd.Count = Count;
            return SendCommand<MemoryReadResponse>(CMD_GETCALIBRATION, cmd, "CalibrationRead", false).Data;
        }

        public SensorInformation GetSensorInformation()
        {
            return SendCommand<SensorInformation>(CMD_GETSENSORINFORMATION, "GetSensorInformation", false);
        }

        /// <summary>
        /// Raw samples are taken from the parser before the calibration is looked up. If the
        /// calibration cannot be had, the exception is thrown after those samples have been
        /// drained.
        /// </summary>
        public List<Sample> GetSamples()
        {
            List<RawSample> raw = GetRawSamples();
            List<Sample> ret = new List<Sample>();

            DeviceCalibration Cal = GetDeviceCalibration();
            if( Cal == null )
                throw new CXException("GetSamples: Could not get device calibration.");

            foreach (RawSample sample in raw)
            {
                // Each raw sample is calibrated independently by the shared DeviceCalibration, in
                // parser order.
                ret.Add(Cal.CalibrateSample(sample));
            }
            return ret;
        }

        /// <summary>
        /// Only frame format 0 is understood. Any other format throws, and frames dequeued before
        /// it stay in the parser.
        /// </summary>
        public List<RawSample> GetRawSamples()
        {
            Queue<CXFramer.SampleFrame> frames = ReceiveSampleQ();

            List<RawSample> samples = new List<RawSample>();

            // A null queue gives an empty list. The parser is not drained in that case, even if it
            // still holds samples.
            if (frames != null)
            {
                while (frames.Count > 0)
                {
                    CXFramer.SampleFrame frame = frames.Dequeue();

                    if (frame.Format != 0)
                        throw new CXException("GetRawSamples: Unsupported packet format.");

                    // Every frame is queued before any sample is drained, so packets that span
                    // frame boundaries are rebuilt.
                    SampleParser.Add(frame.Payload);
                }
                RawSample s;
                // Loops until the parser has no complete packet left. A packet still awaiting its
                // next start byte stays in the parser for the next call.
                while (true)
                {
                    s = SampleParser.GetSample();
                    if (s == null) break;

                    samples.Add(s);
                }
            }
            return samples;
        }

        /// <summary>
        /// An empty reply gives null, through the Valid flag set in ManufactureInfo.PacketDecode.
        /// </summary>
        public ManufactureInfo GetManufactureInfo()
        {
            ManufactureInfo retMfg = SendCommand<ManufactureInfo>(CMD_GETMANUFACTUREINFO, "GetManufactureInfo", false);
            return retMfg.Valid ? retMfg : null;
        }
        /// <summary>
        /// The name is sent in the 32-byte field of DeviceNameCommand. The device's acknowledgement
        /// is returned.
        /// </summary>
        public bool SetDeviceName(string Name)
        {
            DeviceNameCommand cmd = new DeviceNameCommand();
            cmd.Name = Name;
            return SendCommand<BoolResponse>(CMD_SETNAME, cmd, "SetDeviceName", false).Result;
        }
        /// <summary>
        /// An empty reply gives an empty string, because DeviceNameCommand.PacketDecode clears Name
        /// when no bytes remain.
        /// </summary>
        public string GetDeviceName()
        {
            return SendCommand<DeviceNameCommand>(CMD_GETNAME, "GetDeviceName", false).Name;
        }

        public bool SystemUpdate(string FileName)
        {
            byte[] data = new byte[20000];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(i / 8192);
            }

            data = AddHeader(data);

            Console.WriteLine("FirmwareUpdate = {0}", FirmwareUpdate(data));

            data = new byte[1 * 8192 + 1];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(i / 8192);
            }

            data = AddHeader(data);

            Console.WriteLine("SensorFirmwareUpdate = {0}", SensorFirmwareUpdate(data));
            return true;
        }

        /// <summary>
        /// Layout: bytes 0–3 are a big-endian CRC32, bytes 4–7 are fixed marker bytes, bytes 8–11
        /// are the big-endian payload length, and the payload follows. The CRC is computed with the
        /// first four bytes still zero.
        /// </summary>
        private byte[] AddHeader(byte[] InData)
        {
            byte[] data = new byte[InData.Length + 12];

            Array.Copy(InData, 0, data, 12, InData.Length);

            data[4] = 0x53;
            data[5] = 0x65;
            data[6] = 0x6E;
            data[7] = 0x73;
            // For example, a payload of 20000 bytes (0x4E20) writes 00 00 4E 20 into bytes 8 to
            // 11.
            data[8] = (byte)((InData.Length >> 24) & 0xFF);
            data[9] = (byte)((InData.Length >> 16) & 0xFF);
            data[10] = (byte)((InData.Length >> 8) & 0xFF);
            data[11] = (byte)((InData.Length >> 0) & 0xFF);

            UInt32 CRC = CRC32.ComputeCRC32(data, 4);

            data[0] = (byte)((CRC >> 24) & 0xFF);
            data[1] = (byte)((CRC >> 16) & 0xFF);
            data[2] = (byte)((CRC >> 8) & 0xFF);
            data[3] = (byte)((CRC >> 0) & 0xFF);

            return data;
        }
        /// <summary>
        /// The password counterpart of the internal Login overload. Name is the label passed to
        /// SendCommand.
        /// </summary>
        internal bool SetPassword(PasswordCommand Command, string Name)
        {
            return SendCommand<BoolResponse>(CMD_SETPASSWORD, Command, Name, false).Result;
        }

        public bool SetPassword(LoginUserID UserID, string Password)
        {
            PasswordCommand pc = new PasswordCommand();
            // LoginUserID only has User and Admin, which match PasswordUserID's values 1 and 2.
            pc.UserID = (PasswordCommand.PasswordUserID)UserID;
            pc.Password = Password;
            return SetPassword(pc, "SetPassword");
        }

        /// <summary>
        /// Same chunking and flag order as SensorFirmwareUpdate, sent with the main firmware
        /// command.
        /// </summary>
        internal bool FirmwareUpdate(byte[] Data)
        {
            FirmwareUpdateCommand cmd = new FirmwareUpdateCommand();

            if (Data == null) return false;

            if (Data.Length <= 8192)
            {
                cmd.StartFlag = true;
                cmd.FinishFlag = true;
                cmd.Data = Data;

                return FirmwareUpdate(cmd);
            }

            int i = 0;

            cmd.StartFlag = true;

            while (i < Data.Length)
            {
                // The same chunk walk as SensorFirmwareUpdate: at most 8192 bytes each, with
                // FinishFlag set once i reaches the end.
                cmd.Data = new byte[Math.Min(Data.Length - i, 8192)];
                Array.Copy(Data, i, cmd.Data, 0, cmd.Data.Length);

                i += cmd.Data.Length;
                cmd.FinishFlag = (i >= Data.Length) ? true : false;

                if (!FirmwareUpdate(cmd))
                    return false;

                cmd.StartFlag = false;

            }
            return true;
        }

        /// <summary>
        /// A single chunk sent with the main firmware command code. Its BoolResponse Result decides
        /// whether the chunk loop goes on.
        /// </summary>
        private bool FirmwareUpdate(FirmwareUpdateCommand Update)
        {
            return SendCommand<BoolResponse>(CMD_FIRMWAREUPDATE, Update, "FirmwareUpdate", false).Result;
        }
    }
}
