/*
 * Shows one line of text inside a ScrollView and, when the text is wider than sv, slides it left
 * to its end and then jumps it back, over and over. Text, font, colour, size and alignment are
 * bindable properties. Only a change of Text is acted on here. Normally it just sets lab's text.
 * When ForceLayoutUpdate is true, it builds a new Label from the current settings, moves the
 * SizeChanged handler onto it and swaps it in as Content. Each SizeChanged raised on a label with
 * this handler attached restarts the scroll loop in lab_SizeChanged.
 */
using System;
using System.Threading.Tasks;
using velreza.Resources.Fonts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MarqueeLabel : ScrollView
    {
        public static BindableProperty TextProperty = BindableProperty.Create(nameof(Label.Text), typeof(string), typeof(MarqueeLabel), default(string), BindingMode.OneWay, null, TextPropertyChanged, null, null, null);

        public static BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(Label.FontFamily), typeof(string), typeof(MarqueeLabel), FontResource.GetFontByName("9PatchFont-Standard-Medium"));

        public static BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(Label.FontAttributes), typeof(FontAttributes), typeof(MarqueeLabel), default(FontAttributes), BindingMode.OneWay);

        public static BindableProperty TextColorProperty = BindableProperty.Create(Label.TextColorProperty.PropertyName, Label.TextColorProperty.ReturnType, typeof(MarqueeLabel), Label.TextColorProperty.DefaultValue, Label.TextColorProperty.DefaultBindingMode);

        public static BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(nameof(Label.VerticalTextAlignment), typeof(TextAlignment), typeof(MarqueeLabel), default(TextAlignment));

        public static BindableProperty FontSizeProperty = BindableProperty.Create(Label.FontSizeProperty.PropertyName, Label.FontSizeProperty.ReturnType, typeof(MarqueeLabel), Label.FontSizeProperty.DefaultValue, Label.FontSizeProperty.DefaultBindingMode);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }

        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }

        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }

        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }

        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        /// <summary>
        /// This is read only inside the Text change callback, so it must be set before Text to take
        /// effect.
        /// </summary>
        public bool ForceLayoutUpdate { get; set; } = false;

        static void TextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var marqueeLabel = bindable as MarqueeLabel;

            if (marqueeLabel != null)
            {
                // A null Text is ignored, and the text already shown stays as it was.
                if (newValue != null)
                {
                    if (marqueeLabel.ForceLayoutUpdate)
                    {
                        // The replacement label takes the values of the font, size, colour and
                        // alignment properties as they are at this moment.
                        var label = new Label()
                        {
                            Text = (string)newValue,
                            FontSize = marqueeLabel.FontSize,
                            VerticalTextAlignment = marqueeLabel.VerticalTextAlignment,
                            TextColor = marqueeLabel.TextColor,
                            FontAttributes = marqueeLabel.FontAttributes,
                            FontFamily = marqueeLabel.FontFamily
                        };
                        label.SizeChanged += marqueeLabel.lab_SizeChanged;
                        // Detaching and cancelling on the old label makes a pending TranslateTo on
                        // it return true, so its loop returns. The loop also checks Parent, so it
                        // stops once the old label is no longer Content.
                        var oldLabel = marqueeLabel.Content as Label;
                        if (oldLabel != null)
                        {
                            oldLabel.SizeChanged -= marqueeLabel.lab_SizeChanged;
                            oldLabel.CancelAnimations();
                        }
                        marqueeLabel.Content = null;
                        marqueeLabel.Content = label;
                    }
                    else
                    {
                        marqueeLabel.lab.Text = (string)newValue;
                    }
                }
            }
        }

        public MarqueeLabel()
        {
            InitializeComponent();
        }

        async void lab_SizeChanged(object sender, EventArgs e)
        {
            var label = sender as Label;

            if (label != null)
            {
                // Cancelling first makes a TranslateTo still running from an earlier call return
                // true, so that loop exits instead of running alongside this one.
                label.CancelAnimations();

                label.TranslationX = 0;

                // The loop runs only while the label is wider than sv and still has a parent. A
                // label that fits stays at offset 0.
                while (label.Parent != null && sv.Width - label.Width < 0)
                {
                    label.TranslationX = 0;

                    await Task.Delay(2000);

                    // The target offset is negative: with sv 300 wide and the label 500 wide, it
                    // slides to -200 over 200/100*1000 = 2000 ms, which is 10 ms per unit of
                    // width. If TranslateTo returns true, the animation was cancelled and the loop
                    // stops.
                    if (await label.TranslateTo(sv.Width - label.Width, 0, (uint)(Math.Abs(sv.Width - label.Width) / 100 * 1000))) return;

                    await Task.Delay(2000);
                }
            }
        }
    }
}
