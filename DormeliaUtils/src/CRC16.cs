using System;

namespace Dormelia.Utils
{
    /// <summary>
    /// CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF, no reflection, no final XOR.
    /// </summary>
    public static class CRC16
    {
        public static UInt16 ComputeCRC16(byte[] d, int offset, int count)
        {
            UInt16 Crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                Crc ^= (UInt16)(d[i] << 8);
                for (int b = 0; b < 8; b++)
                    Crc = (UInt16)(((Crc & 0x8000) != 0) ? ((Crc << 1) ^ 0x1021) : (Crc << 1));
            }
            return Crc;
        }
    }
}
