/*
 * Date picker renderer that sets the native control's top and bottom padding to zero after the
 * base renderer creates it, keeping its left and right padding.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace velreza.Droid
{
    class NoPaddingDatePickerRenderer:DatePickerRenderer // Removes Android Padding on Date Picker Controls
    {
        public NoPaddingDatePickerRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<DatePicker> e)
        {
            base.OnElementChanged(e);

            if (Control != null) Control.SetPadding(Control.PaddingLeft, 0, Control.PaddingRight, 0);

        }
    }
}
