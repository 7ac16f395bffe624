using System;

namespace CRC
{
    /// <summary>
    /// The standard CRC-32 that zip uses (reflected polynomial 0xEDB88320).
    /// </summary>
    public class Crc32
    {
        private readonly UInt32[] _table = new UInt32[256];

        public Crc32()
        {
            for(UInt32 i = 0; i < _table.Length; i++)
            {
                UInt32 value = i;
                for(Int32 bit = 0; bit < 8; bit++)
                    value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320 : value >> 1;
                _table[i] = value;
            }
        }

        /// <summary>
        /// The checksum as the unsigned decimal number that the file list's crc carries.
        /// </summary>
        public String ComputeChecksumStr(Byte[] bytes)
        {
            UInt32 crc = 0xFFFFFFFF;
            foreach(Byte b in bytes)
                crc = (crc >> 8) ^ _table[(crc ^ b) & 0xFF];
            return (~crc).ToString();
        }
    }
}
