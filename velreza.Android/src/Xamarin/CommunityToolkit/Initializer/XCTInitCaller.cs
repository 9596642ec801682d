/*
 * Wraps the Community Toolkit's XCT.Init call in an instance method that does nothing else.
 */
using Android.Runtime;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Initializer
{
    internal sealed class XCTInitCaller
    {
        public void CallInit()
        {
            XCT.Init();
        }
    }
}
