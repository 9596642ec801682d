/*
 * Fetches the application configuration from the "config" path and unwraps it from its wrapper,
 * giving null when the request fails or the wrapper is missing.
 */
using Galnovik.Api.Models;
using System;
using System.Threading.Tasks;

namespace Galnovik.Api.Client.Config
{
    public class ConfigApi : ApiClientBase, IConfigApi
    {
        public async Task<AppConfig> GetAppConfig()
        {
            var result = await GetAsync("config").ConfigureAwait(false);
            var configWrapper = await DeserializeJsonAsync<AppConfigWrapper>(result).ConfigureAwait(false);

            return configWrapper?.config;
        }
    }

    public interface IConfigApi
    {
        Task<AppConfig> GetAppConfig();
    }
}
