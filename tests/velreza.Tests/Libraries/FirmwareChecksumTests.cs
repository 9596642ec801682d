using System.Text;
using Galnovik.Services.HeadUnit;
using Xunit;

namespace velreza.Tests.Libraries
{
    /// <summary>
    /// Firmware pages are accepted only when the app's checksums equal the devices' own: the
    /// CRC-16/CCITT seeded 0x1D0F of the head unit and the zip CRC-32 of the GO trackers'
    /// updater (standard check values of "123456789").
    /// </summary>
    public class FirmwareChecksumTests
    {
        [Fact]
        public void ChecksumsAreTheStandardOnes()
        {
            var data = Encoding.ASCII.GetBytes("123456789");

            Assert.Equal(new byte[] { 0xCC, 0xE5 }, new Crc16Ccitt(InitialCrcValue.NonZero2).ComputeChecksumBytes(data));
            Assert.Equal(0xCBF43926u, new Crc32().ComputeChecksum(data));
        }
    }
}
