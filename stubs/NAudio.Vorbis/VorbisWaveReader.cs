// Stand-in for NAudio.Vorbis (not served here): the members velreza calls. It decodes through
// NVorbis and hands the samples on as an NAudio WaveStream of 32-bit IEEE float.
using System;
using System.IO;
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis
{
    /// <summary>
    /// Reads an OGG Vorbis stream as IEEE float wave data. The source stream is left open on
    /// Dispose.
    /// </summary>
    public class VorbisWaveReader : WaveStream
    {
        private readonly VorbisReader reader;
        private readonly WaveFormat waveFormat;
        private float[] sampleBuffer = new float[0];

        public VorbisWaveReader(Stream sourceStream)
        {
            reader = new VorbisReader(sourceStream, false);
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
        }

        public override WaveFormat WaveFormat => waveFormat;

        public override long Length => reader.TotalSamples * waveFormat.BlockAlign;

        public override long Position
        {
            get => reader.SamplePosition * waveFormat.BlockAlign;
            set => reader.SamplePosition = value / waveFormat.BlockAlign;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Whole sample frames only: four bytes per float, one float per channel.
            int floats = (count - count % waveFormat.BlockAlign) / sizeof(float);
            if (sampleBuffer.Length < floats) sampleBuffer = new float[floats];
            int read = reader.ReadSamples(sampleBuffer, 0, floats);
            Buffer.BlockCopy(sampleBuffer, 0, buffer, offset, read * sizeof(float));
            return read * sizeof(float);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
