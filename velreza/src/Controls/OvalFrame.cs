/*
 * A Frame whose corner radius becomes half its allocated height before each base layout, so height
 * 40 gives radius 20.
 */
using Xamarin.Forms;

namespace velreza.Controls
{
    class OvalFrame : Frame
    {
        public OvalFrame()
        {
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            var halfHeight = (float)(height / 2);

            if (halfHeight > 0) CornerRadius = halfHeight;

            base.OnSizeAllocated(width, height);
        }
    }
}
