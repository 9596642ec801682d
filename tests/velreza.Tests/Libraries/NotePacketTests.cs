/*
 * Checks the byte layout the app shares with the head unit. A Note round-trips through seven
 * bytes. A packet sent to the unit is a five-byte header plus two seven-byte note slots. A packet
 * read from the unit yields its resend index and entries. Multi-byte numbers are stored low byte
 * first.
 */
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Xunit;

namespace velreza.Tests.Libraries
{
    /// <summary>
    /// The 19-byte packet the app and the head unit exchange, with its two 7-byte notes.
    /// </summary>
    public class NotePacketTests
    {
        [Fact]
        public void NotePacksIndexTimePadAndFlagsInSevenBytes()
        {
            var note = new Note(0x0102, 0x0A0B0C, Pad.BottomRight, true, 90, true);

            var bytes = note.Bytes();

            // Index 0x0102 fills two bytes and time 0x0A0B0C fills three, both low byte first. Pad
            // code 4 and force 90 each take a byte whose high bit holds one of the two true flags.
            // Decoding at offset 1 skips the 0xFF lead byte.
            Assert.Equal(new byte[] { 0x02, 0x01, 0x0C, 0x0B, 0x0A, 0x80 | 4, 0x80 | 90 }, bytes);
            var back = new Note(new byte[] { 0xFF }.Concat(bytes), 1);
            Assert.Equal((0x0102, 0x0A0B0Cu, Pad.BottomRight, true, (byte)90, true),
                (back.Index, back.TimeMS, back.Pad, back.SawGreen, back.Force, back.DidPunch));
        }

        [Fact]
        public void PacketToUnitCarriesResultCountLastIndexAndUpToTwoNotes()
        {
            var track = new[] { new Note(0, 100, Pad.Top, false), new Note(1, 200, Pad.Duck, false), new Note(2, 300, Pad.Uppercut, false) };

            var two = new NotePacket(track, 1, 7).Bytes();
            var one = new NotePacket(track, 2, 7).Bytes();
            var none = new NotePacket(null, 0, 0x0203).Bytes();

            Assert.Equal(19, two.Length);
            // The header holds result count 7 in two bytes and last note index 2 in two bytes.
            // Then comes the number of notes that follow, which is two when starting from note 1.
            Assert.Equal(new byte[] { 7, 0, 2, 0, 2 }, two[..5]);
            Assert.Equal(track[1].Bytes(), two[5..12]);
            Assert.Equal(track[2].Bytes(), two[12..19]);
            Assert.Equal(new byte[] { 7, 0, 2, 0, 1 }, one[..5]);
            Assert.Equal(track[2].Bytes(), one[5..12]);
            // Starting from note 2, only one note remains, so the second slot stays all zero.
            Assert.Equal(new byte[7], one[12..19]);
            // With no track, every byte but the count is zero, and 0x0203 shows the count is
            // stored low byte first.
            Assert.Equal(new byte[] { 3, 2 }.Concat(new byte[17]), none);
        }

        [Fact]
        public void PacketFromUnitReadsResendIndexAndEntriesFromTheLowNibble()
        {
            var a = new Note(4, 1500, Pad.TopLeft, true, 20, true);
            var b = new Note(5, 1750, Pad.Bottom, false, 0, false);
            var bytes = new byte[] { 9, 1, 0, 0, 0xF2 }.Concat(a.Bytes()).Concat(b.Bytes());

            var packet = new NotePacket(bytes);

            // Bytes 9 and 1 read as 0x0109. The high nibble of 0xF2 is ignored, and its low nibble
            // 2 marks both entries as present.
            Assert.Equal(0x0109, packet.LowestMissingIndex);
            Assert.True(packet.TwoEntries);
            Assert.Equal(a.Bytes(), packet.EntryA.Bytes());
            Assert.Equal(b.Bytes(), packet.EntryB.Bytes());
        }
    }

    static class ByteArrays
    {
        /// <summary>
        /// System.Linq isn't imported, so Concat on a byte[] resolves here and returns an array for
        /// the Note and NotePacket decoders.
        /// </summary>
        public static byte[] Concat(this byte[] first, byte[] second) => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(first, second));
    }
}
