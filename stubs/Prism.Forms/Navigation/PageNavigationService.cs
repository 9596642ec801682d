// Stand-in for Prism.Forms (not served here): the navigation service, bound to a page (a view model's)
// or to none (the application's). The stack is the main page plus the modal pages pushed on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prism.AppModel;
using Prism.Ioc;
using Prism.Mvvm;
using Xamarin.Forms;

namespace Prism.Navigation
{
    internal sealed class PageNavigationService : INavigationService
    {
        static readonly ConditionalWeakTable<Page, string> pageNames = new ConditionalWeakTable<Page, string>();

        readonly PrismContainer container;

        public PageNavigationService(PrismContainer container, Page page)
        {
            this.container = container;
            Page = page;
        }

        public Page Page { get; }

        static List<Page> PageStack()
        {
            var mainPage = Application.Current?.MainPage;
            var stack = new List<Page>();
            if (mainPage != null)
            {
                stack.Add(mainPage);
                stack.AddRange(mainPage.Navigation.ModalStack);
            }
            return stack;
        }

        internal static string GetUriPath(Page page)
        {
            var stack = PageStack();
            var end = page == null ? -1 : stack.IndexOf(page);
            if (end < 0)
            {
                end = stack.Count - 1;
            }
            return string.Concat(stack.Take(end + 1).Select(p => "/" + GetPageName(p)));
        }

        static string GetPageName(Page page)
        {
            if (pageNames.TryGetValue(page, out var name))
            {
                return name;
            }
            return (ContainerLocator.Container as PrismContainer)?.GetPageName(page.GetType()) ?? page.GetType().Name;
        }

        /// <summary>Prism calls a lifecycle method on the page and on its view model.</summary>
        static void Invoke<T>(Page page, Action<T> action) where T : class
        {
            if (page is T view)
            {
                action(view);
            }
            if (page.BindingContext is T viewModel)
            {
                action(viewModel);
            }
        }

        Page CreatePage(string name)
        {
            var pageType = container.GetPageType(name)
                ?? throw new InvalidOperationException($"No page is registered for navigation under the name '{name}'.");
            var page = (Page)container.Resolve(pageType);
            pageNames.Remove(page);
            pageNames.Add(page, name);
            if (ViewModelLocator.GetAutowireViewModel(page) == null)
            {
                ViewModelLocator.SetAutowireViewModel(page, true);
            }
            page.Appearing += (sender, e) => Invoke<IPageLifecycleAware>(page, x => x.OnAppearing());
            page.Disappearing += (sender, e) => Invoke<IPageLifecycleAware>(page, x => x.OnDisappearing());
            return page;
        }

        /// <summary>
        /// This stub accepts only a single page name and ignores useModalNavigation and
        /// IConfirmNavigation. Prism instead follows a multi-segment URI such as 'A/B' page by
        /// page, honors the modal flag, and lets the current page veto leaving.
        /// </summary>
        public async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            try
            {
                var segments = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length != 1)
                {
                    throw new NotSupportedException($"Navigation to '{name}': only one page name (relative, or absolute with a leading '/') is supported.");
                }
                var application = Application.Current;
                var replace = name.StartsWith("/") || application.MainPage == null;
                var page = CreatePage(segments[0]);
                var navigationParameters = new NavigationParameters(parameters);
                var stack = PageStack();
                var from = stack.LastOrDefault();

                Invoke<IInitialize>(page, x => x.Initialize(navigationParameters));
                if (from != null)
                {
                    Invoke<INavigatedAware>(from, x => x.OnNavigatedFrom(navigationParameters));
                }
                // Pages are always shown modally: no NavigationPage is used.
                if (replace)
                {
                    while (application.MainPage?.Navigation.ModalStack.Count > 0)
                    {
                        await application.MainPage.Navigation.PopModalAsync(false);
                    }
                    application.MainPage = page;
                }
                else
                {
                    await application.MainPage.Navigation.PushModalAsync(page, animated);
                }
                // Headless: what the platform does when the shown page changes.
                from?.SendDisappearing();
                page.SendAppearing();
                Invoke<INavigatedAware>(page, x => x.OnNavigatedTo(navigationParameters));
                if (replace)
                {
                    for (int i = stack.Count - 1; i >= 0; i--)
                    {
                        Invoke<IDestructible>(stack[i], x => x.Destroy());
                    }
                }
                return new NavigationResult(null);
            }
            catch (Exception ex)
            {
                return new NavigationResult(ex);
            }
        }

        public Task<INavigationResult> GoBackAsync() => GoBackAsync(null);

        /// <summary>
        /// This stub always animates the pop and never asks the current page whether it may leave,
        /// whereas Prism checks IConfirmNavigation before going back.
        /// </summary>
        public async Task<INavigationResult> GoBackAsync(INavigationParameters parameters)
        {
            try
            {
                var stack = PageStack();
                if (stack.Count < 2)
                {
                    throw new InvalidOperationException("There is no page to go back to.");
                }
                var navigationParameters = new NavigationParameters(parameters);
                var popped = await Application.Current.MainPage.Navigation.PopModalAsync(true);
                var to = stack[stack.Count - 2];
                popped.SendDisappearing();
                to.SendAppearing();
                Invoke<INavigatedAware>(popped, x => x.OnNavigatedFrom(navigationParameters));
                Invoke<IDestructible>(popped, x => x.Destroy());
                Invoke<INavigatedAware>(to, x => x.OnNavigatedTo(navigationParameters));
                return new NavigationResult(null);
            }
            catch (Exception ex)
            {
                return new NavigationResult(ex);
            }
        }
    }

    internal sealed class NavigationResult : INavigationResult
    {
        public NavigationResult(Exception exception)
        {
            Exception = exception;
        }

        public bool Success => Exception == null;

        public Exception Exception { get; }
    }
}
