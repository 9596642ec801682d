/*
 * Renders a DropdownPicker as a native Android Spinner in dropdown mode and keeps the two in sync
 * both ways. Element changes rebuild the adapter from ItemsSource and apply SelectedIndex. A
 * native selection writes the position back to SelectedIndex, calls the picker's OnItemSelected
 * and restyles the chosen item view.
 */
using System.ComponentModel;
using Android.Widget;
using velreza;
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace velreza
{
    public class DropdownPickerRenderer : ViewRenderer<DropdownPicker, Spinner>
    {
        Spinner spinner;

        public DropdownPickerRenderer(Android.Content.Context context):base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<DropdownPicker> e)
        {
            base.OnElementChanged(e);

            // The spinner is created only once; later element changes reuse it.
            if (this.Control == null)
            {
                spinner = new Spinner(this.Context, SpinnerMode.Dropdown);
                SetNativeControl(spinner);
            }
            // Unhooking the old element's handler before hooking the new one keeps a single
            // subscription per renderer.
            if (e.OldElement != null)
            {
                Control.ItemSelected -= OnItemSelected;
            }
            if (e.NewElement != null)
            {
                DropdownPicker customPicker = e.NewElement;
                var adapter = new ArrayAdapter(Context, Android.Resource.Layout.SimpleListItem1, customPicker.ItemsSource);
                Control.Adapter = adapter;
                // -1 means no selection, and the spinner keeps its default first position.
                if (customPicker.SelectedIndex != -1)
                {
                    Control.SetSelection(customPicker.SelectedIndex);
                }
                Control.ItemSelected += OnItemSelected;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var picker = Element;

            if (e.PropertyName == DropdownPicker.ItemsSourceProperty.PropertyName)
            {
                // A new ItemsSource builds a fresh adapter with the SimpleSpinnerDropDownItem
                // layout, unlike the SimpleListItem1 layout used when the element is attached.
                var adapter = new ArrayAdapter(Context, Android.Resource.Layout.SimpleSpinnerDropDownItem, picker.ItemsSource);
                Control.Adapter = adapter;
            }

            if (e.PropertyName == DropdownPicker.SelectedIndexProperty.PropertyName)
            {
                Control.SetSelection(picker.SelectedIndex);
            }

            base.OnElementPropertyChanged(sender, e);
        }

        private void OnItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            DropdownPicker formsSpinner = Element;
            if (formsSpinner != null)
            {
                // If the value differs, this raises a property change, and
                // OnElementPropertyChanged then calls SetSelection with the same position.
                formsSpinner.SelectedIndex = e.Position;
                formsSpinner.OnItemSelected(e.Position);
            }

            if(e != null)
            {
                if (e.View != null)
                {
                    // The chosen item's view is shown in white, on a single line and with no
                    // padding.
                    Android.Widget.TextView tv = (Android.Widget.TextView)e.View;
                    tv.SetTextColor(Android.Graphics.Color.White);
                    tv.SetSingleLine(true);
                    tv.SetPadding(0, 0, 0, 0);
                }
            }
        }
    }
}
