using System.IO;

namespace Galnovik
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads the stream from where it stands to its end.
        /// </summary>
        public static byte[] ToByteArray(this Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
