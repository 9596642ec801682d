/*
 * A flex layout of fixed-size images built from a bindable list of image sources. Each time
 * ItemsSource is assigned, the property-changed callback discards the current children and adds
 * one Image per string, in enumeration order.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoundArtRows : FlexLayout
    {
        public static BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource),
            typeof(IEnumerable<string>),
            typeof(RoundArtRows),
            default(IEnumerable<string>),
            propertyChanged: ItemsSourcePropertyChanged);

        public RoundArtRows()
        {
            InitializeComponent();
        }

        public IEnumerable<string> ItemsSource
        {
            get => (IEnumerable<string>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        private static void ItemsSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (RoundArtRows)bindable;

            if (control != null)
            {
                // Clearing comes before the null check, so assigning null or an empty list leaves
                // the layout with no images rather than keeping the previous ones.
                control.Children.Clear();

                var items = (IEnumerable<string>)newValue;
                if (items == null)
                {
                    return;
                }

                foreach (var item in items)
                {
                    // Each string becomes the Image source through the implicit
                    // string-to-ImageSource conversion; images are 127.5 units square on tablets
                    // and 85 on every other idiom, with a 6-unit margin on all sides.
                    control.Children.Add(new Image
                    {
                        Source = item,
                        WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 127.5 : 85,
                        HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 127.5 : 85,
                        Margin = 6
                    });
                }
            }
        }
    }
}
