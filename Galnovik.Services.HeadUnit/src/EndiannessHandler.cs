/*
 * Turns 16- and 32-bit unsigned integers into byte arrays of a fixed order and reads them back by
 * shifting and masking, so no result depends on BitConverter. For example, 0x1234 gives { 0x34,
 * 0x12 } little-endian and { 0x12, 0x34 } big-endian.
 */
namespace Galnovik.Services.HeadUnit
{
    /// <summary>
    /// Byte order for the device protocols, whatever the platform's own order.
    /// </summary>
    public static class EndiannessHandler
    {
        public static byte[] GetBytesLittleEndian(this ushort value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8) };
        }

        public static byte[] GetBytesLittleEndian(uint value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }

        public static byte[] GetBytesBigEndian(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        public static byte[] GetBytesBigEndian(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// The readers do no bounds check: startIndex + 1 (here) or startIndex + 3 (below) must lie
        /// inside data, or indexing throws.
        /// </summary>
        public static ushort GetUInt16BigEndian(byte[] data, int startIndex)
        {
            return (ushort)((data[startIndex] << 8) | data[startIndex + 1]);
        }

        public static uint GetUInt32BigEndian(byte[] data, int startIndex)
        {
            return ((uint)data[startIndex] << 24) | ((uint)data[startIndex + 1] << 16) | ((uint)data[startIndex + 2] << 8) | data[startIndex + 3];
        }

        /// <summary>
        /// Bytes { 0x78, 0x56, 0x34, 0x12 } read here give 0x12345678.
        /// </summary>
        public static uint GetUInt32LittleEndian(byte[] data, int startIndex)
        {
            return data[startIndex] | ((uint)data[startIndex + 1] << 8) | ((uint)data[startIndex + 2] << 16) | ((uint)data[startIndex + 3] << 24);
        }
    }
}
