/*
 * Bindable state for a dropdown that platform renderers draw: the items, the chosen index, text
 * styling and an iOS list width. The renderer reports a pick through OnItemSelected, which only
 * raises ItemSelected; nothing here changes SelectedIndex itself.
 */
using System;
using System.Collections;
using Xamarin.Forms;

namespace velreza.Controls
{
    /// <summary>
    /// A list of strings shown as a dropdown (on Android through DropdownPickerRenderer, which
    /// writes SelectedIndex and calls OnItemSelected when the user picks a row).
    /// </summary>
    public class DropdownPicker : View
    {
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(DropdownPicker), null);

        /// <summary>
        /// Held as a plain IList, so the bound list's element type is not checked here.
        /// </summary>
        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Starts at -1; two-way so a renderer's write reaches the bound source.
        /// </summary>
        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(DropdownPicker), -1, BindingMode.TwoWay);

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        /// <summary>
        /// Color.Default leaves the color to the platform.
        /// </summary>
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(DropdownPicker), Color.Default);

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        /// <summary>
        /// Starts at -1, as does iOSDropdownWidth; this class reads neither value.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize), typeof(double), typeof(DropdownPicker), -1d);

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        /// <summary>
        /// Width of the opened list on iOS.
        /// </summary>
        public static readonly BindableProperty iOSDropdownWidthProperty =
            BindableProperty.Create(nameof(iOSDropdownWidth), typeof(double), typeof(DropdownPicker), -1d);

        public double iOSDropdownWidth
        {
            get => (double)GetValue(iOSDropdownWidthProperty);
            set => SetValue(iOSDropdownWidthProperty, value);
        }

        /// <summary>
        /// Position is passed on as given, without a check against ItemsSource, and handlers run
        /// synchronously on the caller's thread.
        /// </summary>
        public void OnItemSelected(int position)
        {
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(position));
        }

        /// <summary>
        /// Event data carrying only the picked position.
        /// </summary>
        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(int selectedIndex)
            {
                SelectedIndex = selectedIndex;
            }

            public int SelectedIndex { get; }
        }
    }
}
