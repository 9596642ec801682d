/*
 * Gets an image resource by file name as a stream.
 */
using System.IO;

namespace Galnovik.Services.Interfaces
{
    public interface IImageResourceService
    {
        Stream GetStream(string filename);
    }
}
