// Stand-in for Prism.Forms (not served here): registering services, pages and view models.
using Xamarin.Forms;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;

        IContainerRegistry Register<T>();

        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        IContainerRegistry RegisterSingleton<T>();

        IContainerRegistry RegisterInstance<T>(T instance);

        /// <summary>The page is found under <paramref name="name"/> (default: its class name); its view model by convention.</summary>
        void RegisterForNavigation<TPage>(string name = null) where TPage : Page;

        void RegisterForNavigation<TPage, TViewModel>(string name = null) where TPage : Page where TViewModel : class;
    }

    public interface IContainerProvider
    {
        T Resolve<T>();

        object Resolve(System.Type type);
    }
}
