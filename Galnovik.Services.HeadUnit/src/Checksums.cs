using System;

namespace Galnovik.Services.HeadUnit
{
    public enum InitialCrcValue : ushort
    {
        NonZero2 = 0x1D0F
    }

    /// <summary>
    /// CRC-16/CCITT (polynomial 0x1021, most significant bit first, no final XOR) of the head-unit
    /// firmware pages.
    /// </summary>
    public class Crc16Ccitt
    {
        const ushort polynomial = 0x1021;
        readonly ushort initialValue;

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
        }

        /// <summary>
        /// The checksum in the platform's byte order (low byte first here).
        /// </summary>
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = initialValue;
            foreach (var b in bytes)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ polynomial) : (ushort)(crc << 1);
            }
            return BitConverter.GetBytes(crc);
        }
    }

    /// <summary>
    /// The IEEE CRC-32 (as in zip), which the GO trackers' firmware update reports back.
    /// </summary>
    public class Crc32
    {
        public uint ComputeChecksum(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
