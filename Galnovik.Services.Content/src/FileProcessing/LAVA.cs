using System.IO;
using System.Text;

namespace Galnovik.FileProcessing
{
    /// <summary>
    /// A downloaded punch track: the ASCII tag "LAVA", then the MIDI notes and the OGG Vorbis audio,
    /// each as a little-endian int32 length followed by that many bytes.
    /// </summary>
    public class LAVA
    {
        public byte[] midiData;
        public byte[] oggData;

        public void Load(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "LAVA")
                    throw new InvalidDataException($"{path} is not a LAVA file");

                midiData = reader.ReadBytes(reader.ReadInt32());
                oggData = reader.ReadBytes(reader.ReadInt32());
            }
        }
    }
}
