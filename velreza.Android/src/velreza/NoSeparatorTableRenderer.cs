/*
 * Table view renderer that hides the row dividers of the native ListView by setting their height
 * to zero once the base renderer has created the control.
 */
using Android.Widget;
using velreza;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace velreza
{
    public class NoSeparatorTableRenderer : TableViewRenderer
    {
        public NoSeparatorTableRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TableView> e)
        {
            base.OnElementChanged(e);

            if (Control is null)
                return;
            Android.Widget.ListView listView = Control as Android.Widget.ListView;
            listView.DividerHeight = 0;
        }
    }
}
