using System;
using System.Globalization;
using System.Text;

namespace Dormelia.Utils
{
    /// <summary>
    /// Reads big-endian fields from a window of a byte array, either forward from the start of
    /// the window or backward from its end.
    /// </summary>
    public class PacketDecoder
    {
        public enum Direction
        {
            FromStart,
            FromEnd
        }

        private byte[] Data = new byte[0];
        private int Offset = 0;
        private int Count = 0;
        // Bytes consumed from the end the current direction reads from.
        private int Position = 0;
        private Direction _DecodeDirection = Direction.FromStart;

        /// <summary>
        /// Setting the direction restarts reading from that end of the window.
        /// </summary>
        public Direction DecodeDirection
        {
            get { return _DecodeDirection; }
            set { _DecodeDirection = value; Position = 0; }
        }

        public void SetData(byte[] d)
        {
            SetData(d, 0, d.Length);
        }

        /// <summary>
        /// Uses d[offset..offset+count) as the window. False, leaving the decoder as it was, when
        /// the window runs past the end of d.
        /// </summary>
        public bool SetData(byte[] d, int offset, int count)
        {
            if (offset + count > d.Length)
                return false;

            Data = d;
            Offset = offset;
            Count = count;
            DecodeDirection = Direction.FromStart;
            return true;
        }

        // Consumes Length bytes and returns the array index of the first one.
        private int Take(int Length)
        {
            if (Position + Length > Count)
                throw new IndexOutOfRangeException("PacketDecoder: read past the end of the data.");

            int Index = (_DecodeDirection == Direction.FromStart) ? Offset + Position : Offset + Count - Position - Length;
            Position += Length;
            return Index;
        }

        public void Skip(int Length)
        {
            Take(Length);
        }

        public byte Extract_U8()
        {
            return Data[Take(1)];
        }

        public bool Extract_Bool()
        {
            return Extract_U8() != 0;
        }

        public UInt16 Extract_U16()
        {
            return ExtractU16(Data, Take(2));
        }

        /// <summary>
        /// Two bytes of 7 bits each, high group first, giving 0..0x3FFF.
        /// </summary>
        public UInt16 Extract_U15()
        {
            int i = Take(2);
            return (UInt16)((Data[i] << 7) | (Data[i + 1] & 0x7F));
        }

        public UInt32 Extract_U24()
        {
            int i = Take(3);
            return (UInt32)((Data[i] << 16) | (Data[i + 1] << 8) | Data[i + 2]);
        }

        public UInt32 Extract_U32()
        {
            int i = Take(4);
            return ((UInt32)Data[i] << 24) | ((UInt32)Data[i + 1] << 16) | ((UInt32)Data[i + 2] << 8) | Data[i + 3];
        }

        /// <summary>
        /// Consumes Length bytes; the text ends at the first NUL and trailing spaces are dropped.
        /// </summary>
        public string Extract_String(int Length)
        {
            int i = Take(Length);
            int End = Array.IndexOf(Data, (byte)0, i, Length);
            if (End < 0) End = i + Length;
            return Encoding.ASCII.GetString(Data, i, End - i).TrimEnd(' ');
        }

        /// <summary>
        /// A Length-byte text field written by StringFormatting.DateTimeString.
        /// </summary>
        public DateTime Extract_DateTime(int Length)
        {
            return DateTime.ParseExact(Extract_String(Length), StringFormatting.DateTimeFormat, CultureInfo.InvariantCulture);
        }

        public byte[] Extract_U8Array(int Length)
        {
            byte[] Ret = new byte[Length];
            Array.Copy(Data, Take(Length), Ret, 0, Length);
            return Ret;
        }

        public static UInt16 ExtractU16(byte[] d, int idx)
        {
            return (UInt16)((d[idx] << 8) | d[idx + 1]);
        }
    }
}
