/*
 * Replaces the two labels that a TextMarquee scrolls with single-line Forms9Patch labels. The
 * labels keep text unwrapped, left-aligned and vertically centred, and set AutoFit to Lines with
 * Lines = 1, so the font size shrinks until the text fits on one line.
 */
using Forms9Patch;
using velreza.Resources.Fonts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class AutoFontSizeMarquee : TextMarquee
    {
        public AutoFontSizeMarquee()
        {
        }

        public override void InitializeLabels()
        {
            MarqueeLabel1 = new Forms9Patch.Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = FontResource.GetFontByName("9PatchFont-Standard-Medium"),
                AutoFit = Forms9Patch.AutoFit.Lines,
                Lines = 1
            };

            // The second label is configured exactly like the first, so both copies of the
            // scrolling text look the same.
            MarqueeLabel2 = new Forms9Patch.Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = FontResource.GetFontByName("9PatchFont-Standard-Medium"),
                AutoFit = Forms9Patch.AutoFit.Lines,
                Lines = 1
            };
        }
    }
}
