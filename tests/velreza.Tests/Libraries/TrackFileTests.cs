/*
 * Builds a two-track MIDI file with NAudio, packs it with OGG bytes in the LAVA layout, and checks
 * what LAVA and RyansMIDILibrary read back, plus HashCalculator's SHA-1 check. xUnit makes a new
 * instance for each test, so each test gets its own temp folder, which Dispose deletes with all
 * its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Galnovik;
using Galnovik.FileProcessing;
using Galnovik.Services.HeadUnit.Data;
using NAudio.Midi;
using Xunit;

namespace velreza.Tests.Libraries
{
    /// <summary>
    /// Downloaded tracks: the LAVA container (MIDI + OGG), the notes in its MIDI, and the SHA-1
    /// check that decides whether a cached file is used.
    /// </summary>
    public class TrackFileTests : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory("velreza-tracks").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// 480 ticks a beat; 120 bpm, then 60 bpm from tick 960 (1 s). Track 1 is difficulty 0,
        /// track 2 difficulty 1.
        /// </summary>
        static byte[] TwoDifficultyMidi(string path)
        {
            // Format 1 at 480 ticks a beat. The first track holds only tempo: 500000 µs a beat
            // (120 bpm) from tick 0, and 1000000 µs (60 bpm) from tick 960.
            var events = new MidiEventCollection(1, 480);
            events.AddTrack(new List<MidiEvent> { new TempoEvent(500000, 0), new TempoEvent(1000000, 960) });
            events.AddTrack(Notes((0, 61, 100), (480, 65, 50)));
            events.AddTrack(Notes((960, 60, 10), (1440, 63, 127)));
            // Every track, the tempo track too, ends at tick 2000, past the last note-off at 1540.
            foreach (var track in Enumerable.Range(0, events.Tracks))
                events[track].Add(new MetaEvent(MetaEventType.EndTrack, 0, 2000));
            events.PrepareForExport();
            MidiFile.Export(path, events);
            return File.ReadAllBytes(path);
        }

        static List<MidiEvent> Notes(params (long tick, int note, int velocity)[] notes)
        {
            var list = new List<MidiEvent>();
            foreach (var n in notes)
            {
                // Each note lasts 100 ticks on channel 1, and its paired off event is added right
                // after it.
                var on = new NoteOnEvent(n.tick, 1, n.note, n.velocity, 100);
                list.Add(on);
                list.Add(on.OffEvent);
            }
            return list;
        }

        /// <summary>
        /// Projects notes to tuples, so whole sequences compare by value in one Assert.Equal.
        /// </summary>
        static (ushort, uint, Pad, byte)[] Summary(List<Note> notes) => notes.Select(x => (x.Index, x.TimeMS, x.Pad, x.Force)).ToArray();

        [Fact]
        public void SongNotesComeFromTheLavaMidiForTheChosenDifficulty()
        {
            var midi = TwoDifficultyMidi(Path.Combine(folder, "notes.mid"));
            var ogg = new byte[] { 0x4F, 0x67, 0x67, 0x53 };
            var lavaPath = Path.Combine(folder, "song");
            // The layout written here is the four tag bytes, the MIDI length as a 4-byte int in
            // the machine's byte order, the MIDI bytes, then the OGG length and the OGG bytes.
            File.WriteAllBytes(lavaPath, new byte[] { (byte)'L', (byte)'A', (byte)'V', (byte)'A' }
                .Concat(BitConverter.GetBytes(midi.Length)).Concat(midi).Concat(BitConverter.GetBytes(ogg.Length)).Concat(ogg).ToArray());

            var lava = new LAVA();
            lava.Load(lavaPath);
            var notes = new RyansMIDILibrary().LoadMIDI(lava.midiData, 0, false, CancellationToken.None);

            Assert.Equal(ogg, lava.oggData);
            // Difficulty 0 reads track 1. Tick 480 is one beat at 120 bpm, so 500 ms, and the
            // velocities 100 and 50 become the forces.
            Assert.Equal(new[] { ((ushort)0, 0u, Pad.TopLeft, (byte)100), ((ushort)1, 500u, Pad.Bottom, (byte)50) }, Summary(notes));
        }

        [Fact]
        public void VideoNotesTakeTheLastTrackAboveItsDifficultiesAndSouthpawMirrorsSides()
        {
            var path = Path.Combine(folder, "class.mid");
            TwoDifficultyMidi(path);

            // No track has difficulty 5, so track 2 is read. Tick 960 lies on the tempo change,
            // two beats at 120 bpm, so 1000 ms. Tick 1440 adds one beat at 60 bpm, giving 2000 ms.
            var notes = new RyansMIDILibrary().LoadMIDI(path, 5, true, CancellationToken.None);

            Assert.Equal(new[] { ((ushort)0, 1000u, Pad.Top, (byte)10), ((ushort)1, 2000u, Pad.BottomRight, (byte)127) }, Summary(notes));
        }

        [Fact]
        public void CachedFileIsUsedOnlyWhenItsSha1Matches()
        {
            var path = Path.Combine(folder, "abc");
            File.WriteAllText(path, "abc");

            Assert.True(HashCalculator.MatchesHash(path, "A9993E364706816ABA3E25717850C26C9CD0D89D"));
            // This hash differs from the one above in letter case and in its last digit, so it
            // must not match.
            Assert.False(HashCalculator.MatchesHash(path, "a9993e364706816aba3e25717850c26c9cd0d89e"));
            // A null hash and a missing file give false rather than throwing.
            Assert.False(HashCalculator.MatchesHash(path, null));
            Assert.False(HashCalculator.MatchesHash(Path.Combine(folder, "missing"), "a9993e364706816aba3e25717850c26c9cd0d89d"));
        }
    }
}
