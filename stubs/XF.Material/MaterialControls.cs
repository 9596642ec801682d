// Stand-in for XF.Material (XF.Material.Forms, not served here): the members velreza calls.
// MaterialSwitch toggles IsActivated when tapped; MaterialChip shows its text and, when it has an
// action image, raises ActionImageTapped and runs ActionImageTappedCommand when that image is tapped.
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace XF.Material.Forms.UI
{
    public class MaterialSwitch : ContentView
    {
        public static readonly BindableProperty IsActivatedProperty = BindableProperty.Create(nameof(IsActivated), typeof(bool), typeof(MaterialSwitch), false, BindingMode.TwoWay);
        /// <summary>
        /// This stub only stores the four colors and draws no thumb or track, whereas XF.Material
        /// paints the switch in the active or inactive colors.
        /// </summary>
        public static readonly BindableProperty ActiveThumbColorProperty = BindableProperty.Create(nameof(ActiveThumbColor), typeof(Color), typeof(MaterialSwitch), Color.Default);
        public static readonly BindableProperty ActiveTrackColorProperty = BindableProperty.Create(nameof(ActiveTrackColor), typeof(Color), typeof(MaterialSwitch), Color.Default);
        public static readonly BindableProperty InactiveThumbColorProperty = BindableProperty.Create(nameof(InactiveThumbColor), typeof(Color), typeof(MaterialSwitch), Color.Default);
        public static readonly BindableProperty InactiveTrackColorProperty = BindableProperty.Create(nameof(InactiveTrackColor), typeof(Color), typeof(MaterialSwitch), Color.Default);

        public MaterialSwitch()
        {
            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => IsActivated = !IsActivated) });
        }

        public bool IsActivated
        {
            get => (bool)GetValue(IsActivatedProperty);
            set => SetValue(IsActivatedProperty, value);
        }

        public Color ActiveThumbColor
        {
            get => (Color)GetValue(ActiveThumbColorProperty);
            set => SetValue(ActiveThumbColorProperty, value);
        }

        public Color ActiveTrackColor
        {
            get => (Color)GetValue(ActiveTrackColorProperty);
            set => SetValue(ActiveTrackColorProperty, value);
        }

        public Color InactiveThumbColor
        {
            get => (Color)GetValue(InactiveThumbColorProperty);
            set => SetValue(InactiveThumbColorProperty, value);
        }

        public Color InactiveTrackColor
        {
            get => (Color)GetValue(InactiveTrackColorProperty);
            set => SetValue(InactiveTrackColorProperty, value);
        }
    }

    public class MaterialChip : ContentView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MaterialChip), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(MaterialChip), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(MaterialChip), 14d);
        public static readonly BindableProperty ActionImageProperty = BindableProperty.Create(nameof(ActionImage), typeof(ImageSource), typeof(MaterialChip), null, propertyChanged: (b, o, n) => ((MaterialChip)b).image.IsVisible = n != null);
        /// <summary>
        /// This stub stores ActionImageTintColor but never applies it to the image, whereas
        /// XF.Material tints the chip's action image with it.
        /// </summary>
        public static readonly BindableProperty ActionImageTintColorProperty = BindableProperty.Create(nameof(ActionImageTintColor), typeof(Color), typeof(MaterialChip), Color.Default);
        public static readonly BindableProperty ActionImageTappedCommandProperty = BindableProperty.Create(nameof(ActionImageTappedCommand), typeof(ICommand), typeof(MaterialChip), null);

        readonly Image image = new Image { IsVisible = false };

        public event EventHandler ActionImageTapped;

        public MaterialChip()
        {
            var label = new Label { VerticalTextAlignment = TextAlignment.Center };
            label.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            label.SetBinding(Label.TextColorProperty, new Binding(nameof(TextColor), source: this));
            label.SetBinding(Label.FontSizeProperty, new Binding(nameof(FontSize), source: this));

            image.SetBinding(Image.SourceProperty, new Binding(nameof(ActionImage), source: this));
            image.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    ActionImageTapped?.Invoke(this, EventArgs.Empty);
                    ActionImageTappedCommand?.Execute(null);
                })
            });

            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { label, image } };
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public ImageSource ActionImage
        {
            get => (ImageSource)GetValue(ActionImageProperty);
            set => SetValue(ActionImageProperty, value);
        }

        public Color ActionImageTintColor
        {
            get => (Color)GetValue(ActionImageTintColorProperty);
            set => SetValue(ActionImageTintColorProperty, value);
        }

        public ICommand ActionImageTappedCommand
        {
            get => (ICommand)GetValue(ActionImageTappedCommandProperty);
            set => SetValue(ActionImageTappedCommandProperty, value);
        }
    }
}
