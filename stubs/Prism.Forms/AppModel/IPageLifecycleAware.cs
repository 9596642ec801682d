// Stand-in for Prism.Forms (not served here): called on a page and its view model when the page appears or disappears.
namespace Prism.AppModel
{
    public interface IPageLifecycleAware
    {
        void OnAppearing();

        void OnDisappearing();
    }
}
