using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Galnovik.Services.HeadUnit.Data;
using NAudio.Midi;

namespace Galnovik.FileProcessing
{
    /// <summary>
    /// Reads the notes of a track from a standard MIDI file. Track 0 holds the tempo (120 bpm when
    /// it has none); track 1 holds the notes of difficulty 0, track 2 those of difficulty 1, and so
    /// on, a difficulty past the last track taking the last track. Each note-on is one Note: its
    /// time in milliseconds, pad = note number - 60, force = velocity, indexed in time order.
    /// </summary>
    public class RyansMIDILibrary
    {
        const int firstPadNote = 60;
        const double defaultMicrosecondsPerQuarterNote = 500000;

        public List<Note> LoadMIDI(byte[] midiData, int difficulty, bool southpaw, CancellationToken cancellationToken)
        {
            using (var stream = new MemoryStream(midiData))
            {
                return LoadMIDI(new MidiFile(stream, false), difficulty, southpaw, cancellationToken);
            }
        }

        public List<Note> LoadMIDI(string filePath, int difficulty, bool southpaw, CancellationToken cancellationToken)
        {
            return LoadMIDI(new MidiFile(filePath, false), difficulty, southpaw, cancellationToken);
        }

        List<Note> LoadMIDI(MidiFile midi, int difficulty, bool southpaw, CancellationToken cancellationToken)
        {
            var tempos = midi.Events[0].OfType<TempoEvent>().OrderBy(x => x.AbsoluteTime).ToList();
            var noteOns = midi.Events[Math.Min(difficulty + 1, midi.Tracks - 1)]
                .Where(MidiEvent.IsNoteOn).Cast<NoteOnEvent>().OrderBy(x => x.AbsoluteTime);

            var notes = new List<Note>();
            foreach (var noteOn in noteOns)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var pad = (Pad)(noteOn.NoteNumber - firstPadNote);
                if (southpaw)
                    pad = Mirror(pad);
                notes.Add(new Note((ushort)notes.Count, (uint)Math.Round(TicksToMilliseconds(noteOn.AbsoluteTime, tempos, midi.DeltaTicksPerQuarterNote)), pad, false, (byte)noteOn.Velocity, false));
            }

            return notes;
        }

        /// <summary>
        /// Walks the tempo changes before the tick, each span at the tempo then in force.
        /// </summary>
        static double TicksToMilliseconds(long ticks, List<TempoEvent> tempos, int ticksPerQuarterNote)
        {
            double milliseconds = 0;
            long lastTick = 0;
            double microsecondsPerQuarterNote = defaultMicrosecondsPerQuarterNote;
            foreach (var tempo in tempos.TakeWhile(x => x.AbsoluteTime < ticks))
            {
                milliseconds += (tempo.AbsoluteTime - lastTick) * microsecondsPerQuarterNote / ticksPerQuarterNote / 1000;
                lastTick = tempo.AbsoluteTime;
                microsecondsPerQuarterNote = tempo.MicrosecondsPerQuarterNote;
            }

            return milliseconds + (ticks - lastTick) * microsecondsPerQuarterNote / ticksPerQuarterNote / 1000;
        }

        /// <summary>
        /// A southpaw stands the other way round: left and right pads swap.
        /// </summary>
        static Pad Mirror(Pad pad)
        {
            switch (pad)
            {
                case Pad.TopLeft: return Pad.TopRight;
                case Pad.TopRight: return Pad.TopLeft;
                case Pad.BottomLeft: return Pad.BottomRight;
                case Pad.BottomRight: return Pad.BottomLeft;
                default: return pad;
            }
        }
    }
}
