/*
 * Builds and parses a fixed 19-byte packet for uploading a track of notes one or two at a time.
 * The list constructor takes the next one or two notes from startIndex and records the track's
 * last index, while the byte constructor reads the same layout back. Bytes 0-1 hold the lowest
 * missing index and bytes 2-3 the highest index, each written low byte first. Byte 4 holds the
 * entry count (0, 1 or 2), and bytes 5-11 and 12-18 hold entries A and B, 7 bytes each. A null
 * TwoEntries stands for zero entries.
 */
using System;
using System.Collections.Generic;
using Galnovik.Services.HeadUnit.Data;
using Serilog;

namespace Galnovik.Services.HeadUnit
{
    internal class NotePacket
    {
        public readonly ushort LowestMissingIndex; // The lowest index of a not uploaded note
        public readonly ushort HighestNoteIndex;   // The highest uploaded index
        public readonly bool? TwoEntries;  // Includes 2 entries instead of 1
        public readonly Note EntryA;    // Entry to upload, possibly empty if LowestMissing == HighestNote
        public readonly Note EntryB;    // Entry to upload, only in case TwoEntries = true

        public NotePacket(IList<Note> track, uint startIndex, ushort resultIndex)
        {
            // A null or empty track, or a startIndex at or past its end, gives a packet with no
            // entries and a HighestNoteIndex of 0.
            if (track != null && track.Count > 0 && startIndex < track.Count)
            {
                // For example, with Count 5, startIndex 3 leaves 2 notes, so both entries are
                // filled, while startIndex 4 leaves 1.
                TwoEntries = track.Count - startIndex >= 2;       // If there are 2 entries left
                HighestNoteIndex = (ushort)(track.Count - 1);     // Last Index

                EntryA = track[(int)startIndex];

                if (TwoEntries == true)
                {
                    EntryB = track[(int)startIndex + 1];
                }
            }
            else
            {
                TwoEntries = null;
            }
            // Set even when no entry was taken.
            LowestMissingIndex = resultIndex;
        }

        public NotePacket(byte[] bytes)
        {
            // A short array makes a read throw, which is caught and logged; fields read before the
            // failure keep their values and the rest stay default.
            try
            {
                LowestMissingIndex = BitConverter.ToUInt16(bytes, 0);
                HighestNoteIndex = BitConverter.ToUInt16(bytes, 2);

                // Only the low four bits of byte 4 carry the count; any other value in them leaves
                // TwoEntries null and both entries unset.
                switch (bytes[4] & 0b00001111)
                {
                    case 0:
                        TwoEntries = null;
                        break;
                    case 1:
                        TwoEntries = false;
                        EntryA = new Note(bytes, 5);
                        break;
                    case 2:
                        TwoEntries = true;
                        EntryA = new Note(bytes, 5);
                        EntryB = new Note(bytes, 12);
                        break;
                }
            } catch(Exception e)
            {
                Log.Error(e, e.Message);
            }
            
        }

        public byte[] Bytes()
        {
            byte[] bytes = new byte[19];
            bytes[0] = (byte)(LowestMissingIndex & 0xFF);
            bytes[1] = (byte)((LowestMissingIndex >> 8) & 0xFF);
            bytes[2] = (byte)(HighestNoteIndex & 0xFF);
            bytes[3] = (byte)((HighestNoteIndex >> 8) & 0xFF);
            if(TwoEntries == true)
            {
                bytes[4] = 2;
            }
            else if(TwoEntries.HasValue)
            {
                bytes[4] = 1;
            }
            else
            {
                bytes[4] = 0;
            }


            // Copy EntryA
            if(TwoEntries.HasValue)
            {
                // Only the first 7 bytes of the note's serialization are copied into the slot.
                byte[] EntryABytes = EntryA.Bytes();
                for (int i = 0; i < 7; ++i)
                {
                    bytes[i + 5] = EntryABytes[i];
                }
            }
            else 
            {
                // An empty packet still has its entry slots written as zeros, so the length stays
                // 19.
                for (int i = 0; i < 7; ++i)
                {
                    bytes[i + 5] = 0;
                }
            }



            // Copy EntryB if applicable
            if (TwoEntries == true)
            {
                // EntryB is read only when two entries are flagged; otherwise its slot is zeroed.
                byte[] EntryBBytes = EntryB.Bytes();
                for (int i = 0; i < 7; ++i)
                {
                    bytes[i + 12] = EntryBBytes[i];
                }
            }
            else
            {
                for (int i = 0; i < 7; ++i)
                {
                    bytes[i + 12] = 0;
                }
            }
            return bytes;
        }

    }
}
