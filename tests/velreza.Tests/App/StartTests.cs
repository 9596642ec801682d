/*
 * Launches the app after saving a profile on the phone, then waits until UserSelect lists that
 * profile and the Add Profile bubble. The AppHost fixture, shared through the sequential App
 * collection, runs the launch and the page checks on its main thread.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galnovik.Services.User;
using Galnovik.Services.User.Authentication;
using velreza.Views;
using Xunit;

namespace velreza.Tests.App
{
    [Collection("App")]
    public class StartTests
    {
        readonly AppHost host;

        public StartTests(AppHost host)
        {
            this.host = host;
        }

        /// <summary>The app's start: it opens on UserSelect, listing the profiles saved on the phone and the "Add Profile" bubble.</summary>
        [Fact]
        public async Task StartShowsUserSelectWithSavedProfilesAndAddProfile()
        {
            // The random suffix makes the name unique, so the wait cannot match a profile that
            // another test saved.
            var name = "boxer" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await new Account().SaveUser(new UserAccount { Email = name + "@example.com", DisplayName = name, Refresh = "saved-refresh-token" });

            await host.Launch();

            var page = await host.WaitForPage<UserSelect>(p =>
            {
                var texts = PageText.Texts(p);
                return texts.Contains(name) && texts.Contains("Add Profile");
            });
            Assert.NotNull(page);
        }
    }
}
