// Stand-in for NativeMedia (Xamarin.MediaGallery, not served here): the members velreza calls.
// The phone's camera and gallery hand over the photo at the path in VELREZA_PICK_PHOTO; when it is
// unset the user cancels and the result is null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace NativeMedia
{
    public enum MediaFileType
    {
        Image,
    }

    public interface IMediaFile
    {
        Task<Stream> OpenReadAsync();
    }

    public interface IMediaPickResult
    {
        IEnumerable<IMediaFile> Files { get; }
    }

    public static class MediaGallery
    {
        public static bool CheckCapturePhotoSupport() => true;

        public static Task<IMediaFile> CapturePhotoAsync() => Task.FromResult(Photo());

        public static Task<IMediaPickResult> PickAsync(int selectionLimit = 1, params MediaFileType[] types)
        {
            var photo = Photo();
            return Task.FromResult<IMediaPickResult>(photo == null ? null : new MediaPickResult { Files = new[] { photo } });
        }

        static IMediaFile Photo()
        {
            var path = Environment.GetEnvironmentVariable("VELREZA_PICK_PHOTO");
            return string.IsNullOrEmpty(path) ? null : new MediaFile { Path = path };
        }

        class MediaFile : IMediaFile
        {
            public string Path;

            public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(Path));
        }

        class MediaPickResult : IMediaPickResult
        {
            public IEnumerable<IMediaFile> Files { get; set; }
        }
    }
}
