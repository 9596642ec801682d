using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Serilog;

namespace Galnovik.Services
{
    /// <summary>
    /// Fetches a file (a signed download address, so no API headers) and stores it at filePath,
    /// creating its folder.
    /// </summary>
    public static class Downloader
    {
        static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// False when the server answers with an error status or cannot be reached.
        /// </summary>
        public static async Task<bool> Download(string url, string filePath)
        {
            try
            {
                using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        return false;

                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    using (var file = File.Create(filePath))
                    {
                        await response.Content.CopyToAsync(file).ConfigureAwait(false);
                    }
                    return true;
                }
            }
            catch (HttpRequestException ex)
            {
                Log.Error(ex, ex.Message);
                return false;
            }
        }
    }
}
