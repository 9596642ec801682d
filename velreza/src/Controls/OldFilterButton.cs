/*
 * A PillButton that fills its width, centres itself and its text vertically and horizontally, and
 * uses font size 12. Its bindable TextColor, on each change, sets both the border colour and the
 * base button's text colour to the new value.
 */
using Galnovik.XamarinForms.Components;
using Xamarin.Forms;

namespace velreza.Controls
{
    public class OldFilterButton : PillButton
    {
        /// <summary>
        /// The callback runs only on a change, so the Color.Default default is never copied to the
        /// border or text.
        /// </summary>
        public static BindableProperty TextColorProperty =
            BindableProperty.Create(
                nameof(TextColor),
                typeof(Color),
                typeof(OldFilterButton),
                Color.Default,
                BindingMode.OneWay,
                propertyChanged: TextColorPropertyChanged);

        public OldFilterButton()
        {
            HorizontalOptions = LayoutOptions.Fill;
            VerticalOptions = LayoutOptions.Center;

            HorizontalTextAlignment = TextAlignment.Center;
            VerticalTextAlignment = TextAlignment.Center;

            FontSize = 12;
        }

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        static void TextColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var button = bindable as OldFilterButton;

            if (button != null)
            {
                // The cast reaches the Forms9Patch.Button TextColor, which this class's own
                // TextColor hides. Assigning button.TextColor would only set the bindable property
                // declared here.
                button.BorderColor = (Color)newValue;
                ((Forms9Patch.Button)button).TextColor = (Color)newValue;
            }
        }
    }
}
