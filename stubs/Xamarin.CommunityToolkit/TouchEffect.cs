// Stand-in for Xamarin.CommunityToolkit (not served here): the members velreza calls.
// TouchEffect is a routing effect; its touch feedback is drawn by the platform effect, which the
// headless stand-in has none of.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Effects
{
    public class TouchEffect : RoutingEffect
    {
        public TouchEffect()
            : base("Xamarin.CommunityToolkit.Effects.PlatformTouchEffect")
        {
        }
    }
}
