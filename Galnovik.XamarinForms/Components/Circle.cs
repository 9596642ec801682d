using Xamarin.Forms;

namespace Galnovik.XamarinForms.Components
{
    /// <summary>
    /// A frame shaped as a circle (corner radius half its smaller side) that clips its content,
    /// e.g. a round profile picture. It has no padding unless one is set.
    /// </summary>
    public class Circle : Frame
    {
        public Circle()
        {
            Padding = 0;
            IsClippedToBounds = true;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // An unsized frame (-1 × -1) gets no radius.
            CornerRadius = (float)System.Math.Max(0, System.Math.Min(width, height) / 2);
        }
    }
}
