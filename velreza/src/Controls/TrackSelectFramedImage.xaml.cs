/*
 * Shows an image inside a frame whose selected look is driven by two bindable properties. Their
 * change callbacks write directly into the named XAML elements image, imageFrame and
 * selectedFrame, which exist only after InitializeComponent runs in the constructor.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Forms9Patch;

namespace velreza.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TrackSelectFramedImage : Grid
	{
		/// <summary>
		/// OneTime binding reads a bound image once; null values are skipped, so the previous
		/// picture stays.
		/// </summary>
		public static BindableProperty ImageProperty = BindableProperty.Create(
			propertyName: "Image",
			returnType: typeof(ImageSource),
			declaringType: typeof(TrackSelectFramedImage),
			defaultValue: default(ImageSource),
			defaultBindingMode: BindingMode.OneTime,
			propertyChanged: ImagePropertyChanged);

		public ImageSource Image
		{
			get => (ImageSource)GetValue(ImageProperty);
			set => SetValue(ImageProperty, value);
		}

		static void ImagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is TrackSelectFramedImage controll && newValue != null)
			{
				controll.image.Source = (ImageSource)newValue;
			}
		}

		/// <summary>
		/// OneWay binding lets source changes update the tile, while setting it here does not write
		/// back.
		/// </summary>
		public static BindableProperty IsSelectedProperty = BindableProperty.Create(
			propertyName: "IsSelected",
			returnType: typeof(Boolean),
			declaringType: typeof(TrackSelectFramedImage),
			defaultValue: default(Boolean),
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: IsSelectedPropertyChanged);

		public bool IsSelected
		{
			get => (Boolean)GetValue(IsSelectedProperty);
			set => SetValue(IsSelectedProperty, value);
		}

		static void IsSelectedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is TrackSelectFramedImage controll && newValue != null)
			{
				var selected = (Boolean)newValue;

				controll.selectedFrame.IsVisible = selected;
                // Selected copies the selection frame's radius, e.g. 8 gives 8; unselected squares
                // the corners with 0.
                controll.imageFrame.CornerRadius = selected ? controll.selectedFrame.BorderRadius : 0;
			}
		}

        public TrackSelectFramedImage()
		{
			InitializeComponent();
		}
	}
}
