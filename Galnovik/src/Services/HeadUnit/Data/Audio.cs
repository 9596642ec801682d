using System;
using System.Collections.Generic;

using Galnovik.Services.HeadUnit.Data;

namespace Galnovik.Services.HeadUnit.Data
{
    /// <summary>
    /// entity that contains data about an individual punch event
    /// </summary>
    [Serializable]
    public class Note
    {
        /// <summary>
        /// the index of the note in a difficulty
        /// </summary>
        public ushort Index;
        /// <summary>
        /// the time in milliseconds that you have to hit the note
        /// </summary>
        public uint TimeMS;
        /// <summary>
        /// the velocity of the note
        /// </summary>
        public readonly float? Velocity;

        /// <summary>
        /// which pad to hit
        /// </summary>
        public readonly Pad Pad;
        /// <summary>
        /// Packed into the top bit of the pad byte by Bytes().
        /// </summary>
        public readonly bool SawGreen;
        /// <summary>
        /// the required force level
        /// </summary>
        public readonly byte Force;
        /// <summary>
        /// Packed into the top bit of the force byte by Bytes().
        /// </summary>
        public readonly bool DidPunch;

        /// <summary>
        /// whether you need to hit the note in the punch section
        /// </summary>
        public bool? InPunchSection;
        /// <summary>
        /// used to tell the renderer to update the shape without having to wait till the current one ends to hide it.
        /// also used to tell the python to update the shape without missing an input window
        /// </summary>
        public bool? IsDataUpdate;
        /// <summary>
        /// true if the note cannot currently be hit by the player, such because it is between two pads and requires the modifier
        /// </summary>
        public bool? BlockedByLockout;
        /// <summary>
        /// true if the player is allowed to hit this note if they use the edge method. only applies to '<' '>' notes given to players who can't hit both at once
        /// </summary>
        public bool Giveaway;
        /// <summary>
        /// Not packed by Bytes() and not copied by the copy constructor.
        /// </summary>
        public object GoPunch;

        /// <summary>
        /// SawGreen and DidPunch each use the top bit (0x80) of a different byte: the pad byte and
        /// the force byte. So Pad and Force must stay within 0–127, or their top bit is lost on a
        /// round trip.
        /// </summary>
        private const byte goodHitPlacement = 1 << 7;
        private const byte didPunchPlacement = 1 << 7;

        /// <summary>
        /// Initializes a new instance of the <see cref="Note"/> class.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="timeMS">Time in ms.</param>
        /// <param name="pad">Pad.</param>
        /// <param name="sawGreen">If set to <c>true</c> saw green.</param>
        /// <param name="force">Force.</param>
        /// <param name="didPunch">If set to <c>true</c> did punch.</param>
        /// <param name="inPunchSection">True if the note occurs during a punch</param>
        /// <param name="isDataUpdate">True if this note presses for the soul purpose of telling the AGS to update it's state</param>
        /// <param name="blockedByLockout">True if this note cannot be currently be hit by the player</param>
        public Note(ushort index, uint timeMS, Pad pad, bool sawGreen, byte force = 0, bool didPunch = false, uint? speed = null, bool? inPunchSection = null, bool? isDataUpdate = null, bool? blockedByLockout = null, object goPunch = null, bool giveaway = false)
        {
            Index = index;
            TimeMS = timeMS;
            Pad = pad;
            SawGreen = sawGreen;
            Force = force;
            DidPunch = didPunch;
            // Null speed leaves Velocity null; otherwise Velocity is speed / 1609, e.g. speed 3218
            // gives 2.0.
            Velocity = (speed == null) ? null : (float?)((float)speed / 1609f);
            InPunchSection = inPunchSection;
            IsDataUpdate = isDataUpdate;
            BlockedByLockout = blockedByLockout;
            Giveaway = giveaway;
            GoPunch = goPunch;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Note"/> class.
        /// </summary>
        /// <param name="other">Other.</param>
        public Note(Note other)
        {
            // Only the six packed fields are copied; Velocity, the nullable flags, Giveaway and
            // GoPunch keep their defaults.
            Index = other.Index;
            TimeMS = other.TimeMS;
            Pad = other.Pad;
            SawGreen = other.SawGreen;
            Force = other.Force;
            DidPunch = other.DidPunch;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Note"/> class.
        /// </summary>
        /// <param name="data">Data.</param>
        public Note(byte[] data, int startIndex)
        {
            // Reads the 7-byte layout written by Bytes(). data needs at least startIndex + 7
            // bytes, otherwise this throws.
            Index = BitConverter.ToUInt16(data, startIndex);
            // TimeMS is 24 bits, little-endian. E.g. bytes 0x10, 0x27, 0x00 give 10000 ms; the
            // maximum is 16,777,215 ms.
            TimeMS = (data[startIndex + 2] + (uint)(data[startIndex + 3] << 8)) + (uint)(data[startIndex + 4] << 16);
            Pad = (Pad)(data[startIndex + 5] & ~goodHitPlacement);
            SawGreen = ((data[startIndex + 5] & goodHitPlacement) > 0);
            Force = (byte)(data[startIndex + 6] & ~didPunchPlacement);
            DidPunch = ((data[startIndex + 6] & didPunchPlacement) > 0);
        }

        /// <summary>
        /// Bytes this instance.
        /// </summary>
        public byte[] Bytes()
        {
            // Layout: Index (2 bytes), TimeMS low 24 bits (3 bytes), Pad with SawGreen in bit 7,
            // Force with DidPunch in bit 7. TimeMS bits above 24 are dropped.
            return new byte[] {
                (byte)(Index & 0xFF),
                (byte)((Index >> 8) & 0xFF),
                (byte)(TimeMS & 0xFF),
                (byte)((TimeMS >> 8) & 0xFF),
                (byte)((TimeMS >> 16) & 0xFF),
                (byte) (SawGreen ? (((byte) Pad) | goodHitPlacement) : (((byte) Pad) & ~goodHitPlacement)),//we just ignore inpunchsection if it's flase, this is because it's really only being sent back to the lb to indicate for the player to hit, so server shouldn't need it. if the server DOES need to know if this note was hit in a punch section, then it will need to be sent.
                (byte) (DidPunch? (Force | didPunchPlacement) : (Force & ~didPunchPlacement))
            };

        }

        /// <summary>
        /// Returns a string that represents the current <see cref="Note"/>.
        /// </summary>
        /// <returns>A string that represents the current <see cref="Note"/>.</returns>
        public override string ToString()
        {
            return String.Format("Note {0} at {1} ms on pad {2}, {3} force, sawgreen? {4}, didpunch? {5}", Index, TimeMS, Pad, Force, SawGreen ? "Yes" : "No", DidPunch ? "Yes" : "No");
        }
    }

    public static class NoteExtensions
    {
        public static int HitCount(this List<Note> notes, bool includeUppercuts = false)
        {
            var hits = 0;

            foreach (var note in notes)
            {
                // Counts pads 0–5 and, if asked, Uppercut. Duck and BadData are never counted. A
                // null list throws.
                if (includeUppercuts ? (byte)note.Pad < 6 || note.Pad == Pad.Uppercut : (byte)note.Pad < 6)
                    hits++;
            }

            return hits;
        }
    }

    public static class Pads
    {
        public static bool IsPhysical(this Pad pad)
        {
            // Pads 0–5 are physical; Duck, Uppercut and BadData are not.
            return (byte)pad <= 5;
        }
    }

    /// <summary>
    /// Stored in 7 bits when packed, so a new value above 127 would not survive Bytes() and back.
    /// The other names are aliases: by number (Zero…Seven), by hand for the trackers (left pads
    /// TopLeft/BottomLeft, right pads TopRight/BottomRight, either hand Top/Bottom/Uppercut), by
    /// lane, and the two lit menu pads of the calibration prompt (Center declines, Right accepts).
    /// </summary>
    public enum Pad : byte
    {
        Top = 0,
        Zero = Top, LeftJab = Top, TopLane = Top,
        TopLeft = 1,
        One = TopLeft, LeftCenter = TopLeft,
        TopRight = 2,
        Two = TopRight, RightCenter = TopRight,
        BottomLeft = 3,
        Three = BottomLeft, LeftSweet = BottomLeft, Center = BottomLeft,
        BottomRight = 4,
        Four = BottomRight, RightSweet = BottomRight, Right = BottomRight,
        Bottom = 5,
        Five = Bottom, RightJab = Bottom, BottomLane = Bottom,
        Duck = 6,
        Six = Duck,
        Uppercut = 7,
        Seven = Uppercut, BothFace = Uppercut,
        BadData = 255,
        None = BadData, Off = BadData
    }
    
}
