/*
 * Gets a signed download URL: GetDownloadURL sends the id to the content/download endpoint through
 * ApiClientBase's GetAsync, deserializes the JSON body into GetSignedUrlResponse and returns its
 * url field.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Galnovik.Api.Client;
using Galnovik.Services.User;

namespace Galnovik.Services.Content
{
    public class DownloadApi : ApiClientBase
    {
        public async Task<string> GetDownloadURL(string endpoint)
        {
            Stream responseStream = await GetAsync($"content/download?id={endpoint}", null, true).ConfigureAwait(false);
            GetSignedUrlResponse urlResponse = await DeserializeJsonAsync<GetSignedUrlResponse>(responseStream).ConfigureAwait(false);
            return urlResponse.url;
        }

        [Serializable]
        public class GetSignedUrlResponse
        {
            public string url;
        }
    }
}
