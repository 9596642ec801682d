/*
 * Wraps an image and a button from the XAML into one reusable control, and forwards its bindable
 * properties to those two children. Each property-changed callback copies the new value onto the
 * matching child. The image gets the resource id, tint color and margin. The button gets the text,
 * text color, font size, command and parameter. Xamarin.Forms runs these callbacks only when a
 * value actually changes, so the declared defaults are never pushed down, and each child keeps its
 * own XAML setting until a different value is assigned.
 */
using Plugin.SimpleAudioPlayer;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SVGImageButton : ContentView
	{
		/// <summary>
		/// The value stored for ResourceId only triggers the callback below; the ResourceId getter
		/// reads back from the image instead.
		/// </summary>
		public static readonly BindableProperty ResourceIdProperty =
			BindableProperty.Create("ResourceId", typeof(string), typeof(SVGImageButton), string.Empty, BindingMode.OneWay, null, ResourceIdPropertyChanged);

		public static readonly BindableProperty TextProperty =
			BindableProperty.Create("Text", typeof(string), typeof(SVGImageButton), string.Empty, BindingMode.OneWay, null, TextPropertyChanged);

		public static readonly BindableProperty TextColorProperty =
			BindableProperty.Create("TextColor", typeof(Color), typeof(SVGImageButton), Color.Black, BindingMode.OneWay, null, TextColorPropertyChanged);

		public static readonly BindableProperty FontSizeProperty =
			BindableProperty.Create("FontSize", typeof(double), typeof(SVGImageButton), 14.0, BindingMode.OneWay, null, FontSizePropertyChanged);

		public static readonly BindableProperty CommandProperty =
			BindableProperty.Create("Command", typeof(ICommand), typeof(SVGImageButton), null, BindingMode.OneWay, null, CommandPropertyChanged);

		public static readonly BindableProperty CommandParameterProperty =
			BindableProperty.Create("CommandParameter", typeof(object), typeof(SVGImageButton), null, BindingMode.OneWay, null, CommandParameterPropertyChanged);

		public static readonly BindableProperty ColorProperty =
			BindableProperty.Create("Color", typeof(Color), typeof(SVGImageButton), Color.Transparent, BindingMode.OneWay, null, ColorPropertyChanged);

		public static readonly BindableProperty ImageMarginProperty =
			BindableProperty.Create("ImageMargin", typeof(Thickness), typeof(SVGImageButton), new Thickness(0), BindingMode.OneWay, null, ImageMarginPropertyChanged);

		public SVGImageButton()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Reads and writes the AbsoluteLayout bounds attached to the image, which only take effect
		/// while the image sits inside an AbsoluteLayout; nothing is stored on this control itself.
		/// </summary>
		public Rectangle ImageLayoutBounds
		{
			get => AbsoluteLayout.GetLayoutBounds(image);
			set => AbsoluteLayout.SetLayoutBounds(image, value);
		}

		public AbsoluteLayoutFlags ImageLayoutFlags
		{
			get => AbsoluteLayout.GetLayoutFlags(image);
			set => AbsoluteLayout.SetLayoutFlags(image, value);
		}

		/// <summary>
		/// Returns whatever the image currently holds, so a resource id set on the image directly
		/// shows up here even though it never went through ResourceIdProperty.
		/// </summary>
		public string ResourceId
		{
			get => image.ResourceId;
			set => SetValue(ResourceIdProperty, value);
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

		public ICommand Command
		{
			get => (ICommand)GetValue(CommandProperty);
			set => SetValue(CommandProperty, value);
		}

		public object CommandParameter
		{
			get => GetValue(CommandParameterProperty);
			set => SetValue(CommandParameterProperty, value);
		}

		public Color Color
		{
			get => (Color)GetValue(ColorProperty);
			set => SetValue(ColorProperty, value);
		}

		public Thickness ImageMargin
		{
			get => (Thickness)GetValue(ImageMarginProperty);
			set => SetValue(ImageMarginProperty, value);
		}

		private static void ResourceIdPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
			if(bindable is SVGImageButton button)
            {
				button.image.ResourceId = (string)newValue;
			}
        }

		private static void TextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
			if (bindable is SVGImageButton button)
			{
				// Writing the same value back onto this control does not run the callback again,
				// because SetValue ignores a value equal to the one already stored; the line that
				// matters is the copy onto the inner button.
				button.Text = (string)newValue;
				button.button.Text = (string)newValue;
			}
		}

		private static void TextColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is SVGImageButton button)
			{
				button.TextColor = (Color)newValue;
				button.button.TextColor = (Color)newValue;
			}
		}

		private static void FontSizePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
			if (bindable is SVGImageButton button)
			{
				button.FontSize = (double)newValue;
				button.button.FontSize = (double)newValue;
			}
		}

		private static void CommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
			if (bindable is SVGImageButton button)
			{
				button.Command = (ICommand)newValue;
				button.button.Command = (ICommand)newValue;
			}
		}

		private static void CommandParameterPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is SVGImageButton button)
			{
				button.CommandParameter = newValue;
				button.button.CommandParameter = newValue;
			}
		}

		/// <summary>
		/// Color tints the image rather than the button background. Its Transparent default is
		/// never forwarded, so the image keeps its XAML color until another color is set.
		/// </summary>
		private static void ColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is SVGImageButton button)
			{
				button.image.Color = (Color)newValue;
			}
		}

		/// <summary>
		/// The margin is applied to the image only, so the button's layout does not change.
		/// </summary>
		private static void ImageMarginPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is SVGImageButton button)
			{
				button.image.Margin = (Thickness)newValue;
			}
		}
	}
}
