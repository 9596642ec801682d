// Stand-in for Prism.Forms (not served here): the application base velreza's App derives from.
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism
{
    /// <summary>Registers the platform's types, then the app's, then calls OnInitialized (all in the constructor, as Prism does).</summary>
    public abstract class PrismApplicationBase : Application
    {
        protected PrismApplicationBase() : this(null)
        {
        }

        protected PrismApplicationBase(IPlatformInitializer platformInitializer)
        {
            var container = new PrismContainer();
            ContainerLocator.SetContainer(container);
            Container = container;
            platformInitializer?.RegisterTypes(container);
            RegisterTypes(container);
            NavigationService = new PageNavigationService(container, null);
            OnInitialized();
        }

        public IContainerProvider Container { get; }

        protected INavigationService NavigationService { get; set; }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }

    /// <summary>The platform head's registrations, made before the app's own.</summary>
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }
}
