using Dormelia.Utils;
using System;
using System.Collections.Generic;
using System.Text;

namespace Dormelia.CX
{
	/// <summary>
	/// Frame layout: START, then header, payload and a big-endian 16-bit sum of header and payload
	/// bytes, all byte-stuffed, then STOP.
	/// </summary>
	class CXFramer
	{
		internal class CXFrameEncoder
		{
			// Special Bytes
			internal const byte ALIVE_BYTE = 0xf0;
			/// <summary>
			/// Bytes 0xF0 and above are reserved for control, so data bytes in that range are
			/// always sent stuffed.
			/// </summary>
			internal const byte START_BYTE = 0xf1;
			internal const byte STOP_BYTE = 0xf2;
			internal const byte STUFF_BYTE = 0xf3;

			// This encodes the supplied message into a full frame
			public static byte[] EncodeFrame(CXFramer.BaseFrame InFrame)
			{
				// Check whether null parameter han been passed
				if (InFrame == null) return new byte[0];

				// Distinguish input
				if (InFrame is CXFramer.CommandFrame)
				{
					// Convert and return data
					return EncodeCommandFrame((CXFramer.CommandFrame)InFrame);
				}

				// Pass back empty datra
				return new byte[0];
			}

			// Append data to the frame with byte stuffing
			private static void AddStuffedBytes(PacketEncoder Frame, byte[] Data, ref UInt16 CheckSum)
			{
				// Check whether there is a valid array
				if (Data == null || Data.Length == 0) return;

				// Byte stuff the data into the payload
				foreach (byte d in Data)
				{
					// One byte for the checksum..
					CheckSum += d;

					// Handle byte stuffing
					if (d >= CXFrameEncoder.ALIVE_BYTE)
					{
						Frame.Add(CXFrameEncoder.STUFF_BYTE);
						// Sends the low nibble after STUFF; the decoder ORs 0xF0 back on. For
						// example, 0xF2 is sent as F3 02.
						Frame.Add((byte)(d &0x0f));
					}

					// no stuffing apply..
					else
					{
						// Copy the raw data
						Frame.Add(d);
					}
				}
			}

			// Convert command frame to byte THIS IS PRIVATE!
			private static byte[] EncodeCommandFrame(CXFramer.CommandFrame InFrame)
			{
				// Create new encoder
				PacketEncoder Enc = new PacketEncoder();

				// Add type of frame..
				Enc.Add(BaseFrame.FrameType_Command);

				// Add the command and length
				Enc.Add((UInt16)InFrame.Command);

				// Add the payload length
				if (InFrame.Payload != null)
				{
					// The length is cast to 16 bits, so a payload over 65535 bytes would get a
					// wrapped length field.
					Enc.Add((UInt16)InFrame.Payload.Length);
				}
				else
				{
					Enc.Add((UInt16)0);
				}

				// Stuff bytes on this value
				var TheHeader = Enc.ToArray();
				// The sum wraps at 16 bits and covers the unstuffed bytes, matching the decoder.
				UInt16 CheckSum = 0;

				// Now start another encoder for stuffing bytes and assembling the frame
				Enc.Clear();
				Enc.Add(CXFrameEncoder.START_BYTE);
				AddStuffedBytes(Enc, TheHeader, ref CheckSum);
				AddStuffedBytes(Enc, InFrame.Payload, ref CheckSum);
				// The checksum value is encoded before its own bytes are added to CheckSum, so the
				// transmitted value covers only the header and payload.
				AddStuffedBytes(Enc, PacketEncoder.EncodeU16(CheckSum), ref CheckSum);
				Enc.Add(CXFrameEncoder.STOP_BYTE);

				// Convert to pass back..
				return Enc.ToArray();
			}
		}

		/// <summary>
		/// Stateful stream decoder: it keeps a partial frame across calls, so one instance must be
		/// fed a single byte stream in order.
		/// </summary>
		internal class CXFrameDecoder
		{
			// Clear this object
			public void Reset()
			{
				// Clear the interbal buffer
				Buffer.Clear();
				// Resets the read position too, otherwise the next buffer would be read from an
				// old offset.
				BuffIdx = 0;

				// Clear the frame buffer
				Frame.Clear();

				// Clear state
				InFrame = false;
				InStuff = false;

				// Reset checksum
				CheckSum = 0;
			}

			// Return true when data available
			public bool BufferedData()
			{
				// True while unread input remains; callers should call Parse() again until it
				// returns null, since one call returns at most one frame.
				return Buffer.Count > 0;
			}

			// Add received data
			public void AddData(byte[] Data)
			{
				Buffer.Add(Data);
			}

			// This appends the data and frame the input stream if possible
			public CXFramer.BaseFrame Parse(byte[] Data)
			{
				// Append data to frame
				Buffer.Add(Data);

				// Parse buffered data
				return Parse();
			}

			// This appends the data and frame the input stream if possible
			public CXFramer.BaseFrame Parse()
			{
				// Empty buffer cause break
				if (Buffer.Count == 0) return null;

				// Process the whole  buffer
				while (true)
				{
					// If hit beyond the last received array..
					if (BuffIdx >= Buffer[0].Length)
					{
						// Remove that buffer
						BuffIdx = 0;
						// A fully read chunk is dropped here, so a frame that spans several
						// received chunks still decodes.
						Buffer.RemoveAt(0);

						// Return null if empty cause waiting for new content
						if (Buffer.Count == 0) return null;
					}

					// Decode bytes..
					switch (Buffer[0][BuffIdx])
					{
						// When start char detected..
						case CXFramer.CXFrameEncoder.START_BYTE:
							// A new START drops any partial frame, so a frame cut off by a lost
							// STOP is thrown away.
							InFrame = true;
							InStuff = false;
							CheckSum = 0;
							Frame.Clear();
							break;

						// When byte stuffing is ativated..
						case CXFramer.CXFrameEncoder.STUFF_BYTE:
							// STUFF outside a frame is ignored; inside a frame it marks the next
							// byte as a stuffed low nibble.
							if (InFrame) InStuff = true;
							break;

						// Ignore alive bytesthen..
						case CXFramer.CXFrameEncoder.ALIVE_BYTE:
							// Keep-alive bytes can arrive anywhere, even in the middle of a frame,
							// and are skipped without changing the checksum.
							break;

						// When frame end detected
						case CXFramer.CXFrameEncoder.STOP_BYTE:

							// Convert frame
							BaseFrame Frm = null;

							// We only handle received frames..
							if (InFrame)
							{
								// Check for at least some bytes..
								if (Frame.Count >= 3)
								{
									// Extract checksum from frame
									CheckSum -= (UInt16)(Frame[Frame.Count - 1] + Frame[Frame.Count - 2]);

									// Check for valid checksum
									if ((ushort)((Frame[Frame.Count - 2] << 8) | Frame[Frame.Count - 1]) == CheckSum)
									{
										// Distill type of message and convert data
										switch (Frame[0])
										{
											// Command frame
											case BaseFrame.FrameType_Command:
												// Frame[0] is the type byte; unknown types leave Frm
												// null and the frame is silently dropped.
												Frm = new CommandFrame();
												break;

											// Response frame
											case BaseFrame.FrameType_Response:
												Frm = new ResponseFrame();
												break;

											// Progress frame
											case BaseFrame.FrameType_Progress:
												Frm = new ProgressFrame();
												break;

											// Error frame
											case BaseFrame.FrameType_Error:
												Frm = new ErrorFrame();
												break;

											// Sample frame
											case BaseFrame.FrameType_Sample:
												Frm = new SampleFrame();
												break;
										}
									
										// Try parsing
										if (Frm != null)
										{
											// Try to parse the data anyway
											if (!Frm.Parse(Frame.ToArray())) Frm = null;
										}
									}
								}
							}

							// Clear the frame decoder..
							InFrame = false;
							// The decoder state is cleared whether or not the frame was valid, so
							// a bad frame never corrupts the next one.
							InStuff = false;
							CheckSum = 0;
							Frame.Clear();

							// Return the frame..
							if (Frm != null) return Frm;
							// After an invalid frame, parsing continues with the following bytes.
							break;

						// All other bytes
						default:
							if (InFrame == true)
							{
								// Decode stuffed byte
								if (InStuff == true)
								{
									// Stuffed bytes are restored before they are added to the
									// checksum, so the sum matches the encoder's sum of raw bytes.
									Frame.Add((byte)(Buffer[0][BuffIdx] | 0xf0));
									InStuff = false;
								}

								// Copy unchanged byte..
								else
								{
									Frame.Add(Buffer[0][BuffIdx]);
								}

								// Increase checksum
								CheckSum += Frame[Frame.Count - 1];
							}
							break;
					}

					// One byte is processed
					BuffIdx++;
				}
			}

			// The buffer of remaining data from the last call
			private List<byte[]> Buffer = new List<byte[]>();
			/// <summary>
			/// Read offset into Buffer[0].
			/// </summary>
			private int BuffIdx = 0;

			// Define the received frame buffer
			private List<byte> Frame = new List<byte>();

			// Some inner states
			private Boolean InFrame = false;
			private Boolean InStuff = false;
			private UInt16 CheckSum = 0;
		}
		/// <summary>
		/// Parse gets the unstuffed frame bytes: the type byte first and the checksum in the last
		/// two bytes.
		/// </summary>
		public abstract class BaseFrame
		{
			// Frame types
			internal const byte FrameType_Command = 0x00;
			internal const byte FrameType_Response = 0x01;
			internal const byte FrameType_Progress = 0x02;
			internal const byte FrameType_Error = 0x03;
			internal const byte FrameType_Sample = 0x04;

			// This public variable holds the checksum of the frame
			public UInt16 Checksum = 0;

			// This hides the interface for decoding a frame
			public abstract bool Parse(byte[] Data);

			// This method allows for writing information about the value into a string
			public override String ToString()
			{
				// Create a return value
				StringBuilder Ret = new StringBuilder();

				// Print the command
				Ret.AppendFormat("Checksum   = 0x{0:X4}\n", Checksum);

				// Return what we got
				return Ret.ToString();
			}
		}
		/// <summary>
		/// Layout: type(1), command U16, length U16, payload, checksum U16, so the overhead is 7
		/// bytes.
		/// </summary>
		public class CommandFrame : BaseFrame
		{
			// This data frame allows for sending commands from the host to the device
			public Int32 Command = 0;

			// This holds the payload the command
			public byte[] Payload = new byte[0];

			// This is the frame decoder override
			public override bool Parse(byte[] Data)
			{
				// The expected length varies for decoding the frame
				int ExpectedPayloadLen = 0;

				// Drop data when too short
				if (Data.Length < 7) return false;

				// Create the decoder
				PacketDecoder Dec = new PacketDecoder();
				// Decoder byte order and bounds handling come from PacketDecoder.
				Dec.SetData(Data);

				// Extract the data
				Byte FrameType = Dec.Extract_U8();

				// Check for the correct frame type
				if (FrameType != CXFramer.BaseFrame.FrameType_Command) return false;

				// Extract header
				Command = Dec.Extract_U16();
				ExpectedPayloadLen = Dec.Extract_U16();

				// Extract checksum
				Dec.DecodeDirection = PacketDecoder.Direction.FromEnd;
				// Reading FromEnd takes the last two bytes as the checksum, so the header and
				// trailer are read from opposite ends.
				Checksum = Dec.Extract_U16();

				// Verify whether target length matches real length
				if (ExpectedPayloadLen != (Data.Length -7)) return false;

				// Extract payload and return with OK
				Dec.DecodeDirection = PacketDecoder.Direction.FromStart;
				// Skips the 5-byte header from the start before taking exactly the declared number
				// of payload bytes.
				Dec.Skip(5);
				Payload = Dec.Extract_U8Array(ExpectedPayloadLen);

				return true;
			}

			// This method allows for writing information about the value into a string
			public override String ToString()
			{
				// Create a return value
				StringBuilder Ret = new StringBuilder();

				// Print the command
				Ret.AppendFormat("Type       = CommandFrame\n");
				Ret.AppendFormat("Command    = 0x{0:X4}\n", Command);
				Ret.AppendFormat("PayloadLen = {0}\n", Payload.Length);
				Ret.Append(base.ToString());

				// Return what we got
				return Ret.ToString();
			}
		}

		/// <summary>
		/// Same layout as CommandFrame; only the type byte differs.
		/// </summary>
		public class ResponseFrame : BaseFrame
		{
			// This data frame allows for sending responses from the device to the host
			public Int32 Response = 0;

			// This holds the payload the command
			public byte[] Payload = new byte[0];

			// This is the frame decoder override
			public override bool Parse(byte[] Data)
			{
				// The expected length varies for decoding the frame
				int ExpectedPayloadLen = 0;

				// Drop data when too short
				if (Data.Length < 7) return false;

				// Create the decoder
				PacketDecoder Dec = new PacketDecoder();
				Dec.SetData(Data);

				// Extract the data
				Byte FrameType = Dec.Extract_U8();

				// Check for the correct frame type
				if (FrameType != CXFramer.BaseFrame.FrameType_Response) return false;




				// Extract header
				Response = Dec.Extract_U16();
				// Dropped unless this length equals the frame length minus 7.
				ExpectedPayloadLen = Dec.Extract_U16();

				// Extract checksum
				Dec.DecodeDirection = PacketDecoder.Direction.FromEnd;
				Checksum = Dec.Extract_U16();

				// Verify whether target length matches real length
				if (ExpectedPayloadLen != (Data.Length - 7)) return false;

				// Extract payload and return with OK
				Dec.DecodeDirection = PacketDecoder.Direction.FromStart;
				Dec.Skip(5);
				Payload = Dec.Extract_U8Array(ExpectedPayloadLen);

				return true;
			}

			// This method allows for writing information about the value into a string
			public override String ToString()
			{
				// Create a return value
				StringBuilder Ret = new StringBuilder();

				// Print the command
				Ret.AppendFormat("Type       = ResponseFrame\n");
				Ret.AppendFormat("Response   = 0x{0:X4}\n", Response);
				Ret.AppendFormat("PayloadLen = {0}\n", Payload.Length);
				Ret.Append(base.ToString());

				// Return what we got
				return Ret.ToString();
			}
		}

		/// <summary>
		/// Layout: type(1), a zero byte, Len U32, Total U32, checksum U16, 12 bytes in all. The
		/// result is Len/Total; for example, 50 of 200 gives 0.25.
		/// </summary>
		public class ProgressFrame : BaseFrame
		{
			// This data frame allows for sending progress information from th edevice to the host
			public Double Progress = 0;

			// This is the frame decoder override
			public override bool Parse(byte[] Data)
			{
				// Drop data when too short
				if (Data.Length < 12) return false;

				// Create the decoder
				PacketDecoder Dec = new PacketDecoder();
				Dec.SetData(Data);

				// Extract the data
				Byte FrameType = Dec.Extract_U8();

				// Check for the correct frame type
				if (FrameType != CXFramer.BaseFrame.FrameType_Progress) return false;

				// Extract payload - these elements are u32
				Byte FrameLen = Dec.Extract_U8();

				// Check for correct length
				if (FrameLen != 0) return false;

				// Extract details
				UInt32 Len = Dec.Extract_U32();
				// A Total of 0 is not rejected: double division gives infinity, or NaN when Len is
				// also 0.
				UInt32 Total = Dec.Extract_U32();

				// Extract checksum
				Checksum = Dec.Extract_U16();

				// Now create the progress number
				Progress = (double)Len / Total;

				// This command is okay
				return true;
			}

			// This method allows for writing information about the value into a string
			public override String ToString()
			{
				// Create a return value
				StringBuilder Ret = new StringBuilder();

				// Print the command
				Ret.AppendFormat("Type       = ProgressFrame\n");
				Ret.AppendFormat("Progress   = {0}\n", Progress);
				Ret.Append(base.ToString());

				// Return what we got
				return Ret.ToString();
			}
		}

		/// <summary>
		/// Same layout as CommandFrame, except the payload is read as a message string of the
		/// declared length.
		/// </summary>
		public class ErrorFrame : BaseFrame
		{
			// This data frame allows for sending error information from the device to the host
			public Int32 Code = 0;
			public String Message = "";

			// This is the frame decoder override
			public override bool Parse(byte[] Data)
			{
				// This is the expected length of the message
				int ExpectedMessageLen = 0;

				// Drop data when too short
				if (Data.Length < 7) return false;

				// Create the decoder
				PacketDecoder Dec = new PacketDecoder();
				Dec.SetData(Data);

				// Extract the data
				Byte FrameType = Dec.Extract_U8();

				// Check for the correct frame type
				if (FrameType != CXFramer.BaseFrame.FrameType_Error) return false;

				// Extract payload
				Code = Dec.Extract_U16();
				ExpectedMessageLen = Dec.Extract_U16();

				// Extract checksum
				Dec.DecodeDirection = PacketDecoder.Direction.FromEnd;
				Checksum = Dec.Extract_U16();

				// Verify whether target length matches real length
				if (ExpectedMessageLen != (Data.Length - 7)) return false;

				// Extract payload and return with OK
				Dec.DecodeDirection = PacketDecoder.Direction.FromStart;
				Dec.Skip(5);
				Message =Dec.Extract_String(ExpectedMessageLen);

				return true;
			}

			// This method allows for writing information about the value into a string
			public override String ToString()
			{
				// Create a return value
				StringBuilder Ret = new StringBuilder();

				// Print the command
				Ret.AppendFormat("Type       = ErrorFrame\n");
				Ret.AppendFormat("Code       = {0}\n", Code);
				Ret.AppendFormat("Message    = {0}\n", Message);
				Ret.Append(base.ToString());

				// Return what we got
				return Ret.ToString();
			}
		}

		/// <summary>
		/// Header is only 4 bytes, a 1-byte Format and a U16 length, so the overhead is 6 bytes.
		/// </summary>
		public class SampleFrame : BaseFrame
		{
			// This data frame allows for sending sample data from the device to the host
			public Int32 Format = 0;
			public byte[] Payload = new byte[0];

			// This is the frame decoder override
			public override bool Parse(byte[] Data)
			{
				// The expected length varies for decoding the frame
				int ExpectedPayloadLen = 0;

				// Drop data when too short
				if (Data.Length < 6) return false;

				// Create the decoder
				PacketDecoder Dec = new PacketDecoder();
				Dec.SetData(Data);

				// Extract the data
				Byte FrameType = Dec.Extract_U8();

				// Check for the correct frame type
				if (FrameType != CXFramer.BaseFrame.FrameType_Sample) return false;

				// Extract header
				Format = Dec.Extract_U8();
				ExpectedPayloadLen = Dec.Extract_U16();

				// Extract checksum
				Dec.DecodeDirection = PacketDecoder.Direction.FromEnd;
				Checksum = Dec.Extract_U16();

				// Verify whether target length matches real length
				if (ExpectedPayloadLen != (Data.Length - 6)) return false;

				// Extract payload and return with OK
				Dec.DecodeDirection = PacketDecoder.Direction.FromStart;
				// Skips type, format and the length bytes.
				Dec.Skip(4);
				Payload = Dec.Extract_U8Array(ExpectedPayloadLen);

				return true;
			}

			// This method allows for writing information about the value into a string
			public override String ToString()
			{
				// Create a return value
				StringBuilder Ret = new StringBuilder();

				// Print the command
				Ret.AppendFormat("Type       = SampleFrame\n");
				Ret.AppendFormat("Format     = {0}\n", Format);
				Ret.AppendFormat("PayloadLen = {0}\n", Payload.Length);
				Ret.Append(base.ToString());

				// Return what we got
				return Ret.ToString();
			}
		}
	}
}
