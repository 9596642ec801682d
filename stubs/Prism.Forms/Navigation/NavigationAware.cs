// Stand-in for Prism.Forms (not served here): the navigation lifecycle a page or its view model may implement.
namespace Prism.Navigation
{
    /// <summary>Called on the new page before it is shown.</summary>
    public interface IInitialize
    {
        void Initialize(INavigationParameters parameters);
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);

        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationAware : INavigatedAware
    {
    }

    /// <summary>Called when the page is removed from the stack for good.</summary>
    public interface IDestructible
    {
        void Destroy();
    }
}
