// Stand-in for Xamarin.Essentials (replaces the served package, whose platform calls throw): the members velreza calls.
// The gallery and the camera hand over the photo named by VELREZA_PICK_PHOTO; unset, the user
// cancels and the result is null.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MediaPicker
    {
        public static Task<FileResult> PickPhotoAsync() => Task.FromResult(ChosenPhoto());

        public static Task<FileResult> CapturePhotoAsync() => Task.FromResult(ChosenPhoto());

        private static FileResult ChosenPhoto()
        {
            var path = Environment.GetEnvironmentVariable("VELREZA_PICK_PHOTO");
            return string.IsNullOrEmpty(path) ? null : new FileResult(path);
        }
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FileName { get; }

        public string FullPath { get; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }
}
