// Stand-in for Prism.Forms (not served here): page navigation by registered name.
using System;
using System.Threading.Tasks;

namespace Prism.Navigation
{
    public interface INavigationService
    {
        /// <summary>"Name" pushes the page modally on top; "/Name" replaces the main page and clears the stack.</summary>
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);

        Task<INavigationResult> GoBackAsync();

        Task<INavigationResult> GoBackAsync(INavigationParameters parameters);
    }

    public interface INavigationResult
    {
        bool Success { get; }

        Exception Exception { get; }
    }

    public static class INavigationServiceExtensions
    {
        /// <summary>The stack up to the service's page, e.g. "/UserSelect/Login/Home".</summary>
        public static string GetNavigationUriPath(this INavigationService navigationService)
        {
            return PageNavigationService.GetUriPath((navigationService as PageNavigationService)?.Page);
        }
    }
}
