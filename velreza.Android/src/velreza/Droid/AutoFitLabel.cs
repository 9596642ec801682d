/*
 * Label renderer that turns on uniform text auto-sizing for AutoSizeLabel elements on API level 26
 * or higher, where the native TextView supports it; other labels render as the base renderer does.
 */
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace velreza.Droid
{
    class AutoFitLabel : LabelRenderer
    {
        public AutoFitLabel(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement is AutoSizeLabel && (int)Android.OS.Build.VERSION.SdkInt >= 26)
            {
                // Any exception from the native call is swallowed, and the label keeps its fixed
                // text size.
                try
                {
                    Control.SetAutoSizeTextTypeWithDefaults(Android.Widget.AutoSizeTextType.Uniform);
                }
                catch
                {

                }
            }
        }
    }
}
