using System;
using System.Collections.Generic;
using System.Text;

namespace Dormelia.Utils
{
    /// <summary>
    /// Builds a byte packet field by field. Multi-byte values are written big-endian, high byte
    /// first, the order the device and PacketDecoder use.
    /// </summary>
    public class PacketEncoder
    {
        private List<byte> Data = new List<byte>();

        public void Add(byte Value)
        {
            Data.Add(Value);
        }

        // One byte, 1 for true and 0 for false.
        public void Add(bool Value)
        {
            Data.Add(Value ? (byte)1 : (byte)0);
        }

        public void Add(UInt16 Value)
        {
            Data.AddRange(EncodeU16(Value));
        }

        public void Add(UInt32 Value)
        {
            Data.Add((byte)(Value >> 24));
            Data.Add((byte)(Value >> 16));
            Data.Add((byte)(Value >> 8));
            Data.Add((byte)Value);
        }

        public void Add(byte[] Value)
        {
            Data.AddRange(Value);
        }

        /// <summary>
        /// Fixed text field of exactly Length bytes: ASCII, cut to Length and padded with zeros.
        /// </summary>
        public void Add(string Value, int Length)
        {
            byte[] Field = new byte[Length];
            byte[] Text = Encoding.ASCII.GetBytes(Value);
            Array.Copy(Text, Field, Math.Min(Text.Length, Length));
            Data.AddRange(Field);
        }

        public void Clear()
        {
            Data.Clear();
        }

        public byte[] ToArray()
        {
            return Data.ToArray();
        }

        public static byte[] EncodeU16(UInt16 Value)
        {
            return new byte[] { (byte)(Value >> 8), (byte)Value };
        }
    }
}
