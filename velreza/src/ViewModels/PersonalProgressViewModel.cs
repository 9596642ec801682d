/*
 * Shares a workout result image through the system share sheet. The image bytes live in a static
 * buffer, set through ImageStream before this screen is used. ShareToSocial records an analytics
 * event tagged with the static BackLocation, writes the bytes to a file and hands that file's path
 * to ShareFile. The class also has helpers to share text or a link and to download an image over
 * HTTP into the cache directory.
 */
using Galnovik;
using Galnovik.Services;
using Galnovik.Services.Gameplay;
using velreza.Analytics;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class PersonalProgressViewModel : Infrastructure.TopBarViewModelBase
    {
        /// <summary>
        /// Static, so the image set by one caller is visible to every instance created afterwards.
        /// </summary>
        private static byte[] imageStream;
        /// <summary>
        /// Passed to the analytics event when the share sheet is opened.
        /// </summary>
        public static string BackLocation;

        private const int _downloadImageTimeoutInSeconds = 15;
        /// <summary>
        /// Each request made through this client is cancelled after 15 seconds.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(_downloadImageTimeoutInSeconds)
        };

        public PersonalProgressViewModel(INavigationService navigationService) : base(navigationService)
        {
            ShareToSocialCommand = ReactiveCommand.CreateFromTask(ShareToSocial);
        }

        public async Task ShareToSocial()
        {
            AnalyticsClient.OpenedSystemShare(BackLocation);

            // The file is written completely before the share sheet opens, so the sheet always
            // receives a finished file.
            await ShareFile(this.WriteFromImageStream());
        }

        private string WriteFromImageStream()
        {
            // File.Create replaces any existing file of this name, so each share overwrites the
            // previous image.
            using (var fileStream = System.IO.File.Create(Files.GetFullPath("GalnovikShare.png")))
            {
                ImageStream.CopyTo(fileStream);
            }
            return Files.GetFullPath("GalnovikShare.png");
        }

        private async Task<string> DownloadImageFromURL(string aUrl)
        {
            var stream = new System.IO.MemoryStream(await DownloadImageAsync(aUrl));

            // The download is saved as screenshot.png in the cache directory, and its path is
            // returned.
            var file = System.IO.Path.Combine(FileSystem.CacheDirectory, "screenshot.png");

            using (var fs = System.IO.File.Open(file, System.IO.FileMode.OpenOrCreate))
            {
                await stream.CopyToAsync(fs);
                await fs.FlushAsync();
            }

            return file;
        }
        private async Task<byte[]> DownloadImageAsync(string imageUrl)
        {
            try
            {
                using (var httpResponse = await this._httpClient.GetAsync(imageUrl))
                {
                    // Only a 200 response yields bytes. Other statuses, and exceptions such as a
                    // timeout, return null, and exceptions are logged at debug level.
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                        return await httpResponse.Content.ReadAsByteArrayAsync();

                    return null;
                }
            }
            catch (Exception e)
            {

                Log.Debug("Error getting image: " + e);
                return null;
            }
        }


        public static System.IO.Stream ImageStream
        {
            get
            {
                // Each read wraps the stored bytes in a new stream positioned at 0, so repeated
                // reads never share a position.
                return new System.IO.MemoryStream(imageStream);
            }
            set
            {
                // The setter converts the given stream to bytes, so the caller's stream is not
                // kept.
                imageStream = value.ToByteArray();
            }
        }
        public ReactiveCommand<Unit, Unit> ShareToSocialCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ToggleAspectRatioCommand { get; set; }
        public override bool HasBackButton => true;
        public override string Title => "WORKOUT";
        public override string Subtitle => "SHARE RESULTS";

        public async Task ShareText(string text)
        {

            await Share.RequestAsync(new ShareTextRequest
            {
                Text = text,
                Title = "Share Text"
            });
        }

        public async Task ShareUri(string uri)
        {
            await Share.RequestAsync(new ShareTextRequest
            {
                Uri = uri,
                Title = "Share Web Link"
            });
        }

        public async Task ShareFile(string aPath)
        {
            // On an iPad the share sheet is shown as a popover and needs source bounds to anchor
            // it, which are set here near the top-left of the screen.
            if (DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet)
            {
                await Share.RequestAsync(new ShareFileRequest {
                    File = new ShareFile(aPath),
                    Title = "Share Web Link",
                    PresentationSourceBounds = new System.Drawing.Rectangle(0, 20, 0, 0)
                });
            }
            else
            {
                await Share.RequestAsync(new ShareFileRequest
                {
                    File = new ShareFile(aPath),
                    Title = "Share Web Link"
                });
            }
            
        }
    }
}
