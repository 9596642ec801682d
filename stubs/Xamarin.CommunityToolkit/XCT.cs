// Stand-in for Xamarin.CommunityToolkit (not served here): the members velreza calls.
// XCT.Init() sets up the toolkit's platform renderers; the headless stand-in has none to set up.
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init()
        {
        }
    }
}
