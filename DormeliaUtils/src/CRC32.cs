using System;

namespace Dormelia.Utils
{
    /// <summary>
    /// The IEEE 802.3 CRC-32 (reflected polynomial 0xEDB88320, initial and final XOR 0xFFFFFFFF).
    /// </summary>
    public static class CRC32
    {
        // CRC of d[offset..end].
        public static UInt32 ComputeCRC32(byte[] d, int offset)
        {
            UInt32 Crc = 0xFFFFFFFF;
            for (int i = offset; i < d.Length; i++)
            {
                Crc ^= d[i];
                for (int b = 0; b < 8; b++)
                    Crc = ((Crc & 1) != 0) ? ((Crc >> 1) ^ 0xEDB88320) : (Crc >> 1);
            }
            return ~Crc;
        }
    }
}
