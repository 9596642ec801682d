/*
 * Pans and zooms an image inside a clipped frame and reports the visible part as CropRect. Both
 * gestures end in MoveTo, which clamps the offset, scales and shifts the inner image and publishes
 * the rectangle.
 */
using System;
using Xamarin.Forms;

namespace velreza.Controls
{
    /// <summary>
    /// Shows Source; dragging moves and pinching zooms the visible part. CropRect is that part as
    /// fractions of the image (0..1), the whole image until the user moves it.
    /// </summary>
    public class CropView : ContentView
    {
        readonly Image image;
        /// <summary>
        /// Zoom factor, never below 1; cropX and cropY are the visible part's top-left as
        /// fractions.
        /// </summary>
        double scale = 1;
        double cropX;
        double cropY;
        double panStartX;
        double panStartY;

        public CropView()
        {
            // Anchored top-left so MoveTo's negative translation lines the crop origin up with the
            // frame corner.
            image = new Image { Aspect = Aspect.AspectFit, AnchorX = 0, AnchorY = 0 };
            Content = image;
            IsClippedToBounds = true;

            var pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinch);
            var pan = new PanGestureRecognizer();
            pan.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(pan);
        }

        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(CropView), null,
                propertyChanged: (bindable, oldValue, newValue) => ((CropView)bindable).image.Source = (ImageSource)newValue);

        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public static readonly BindableProperty CropRectProperty =
            BindableProperty.Create(nameof(CropRect), typeof(Rectangle), typeof(CropView), new Rectangle(0, 0, 1, 1), BindingMode.OneWayToSource);

        public Rectangle CropRect
        {
            get => (Rectangle)GetValue(CropRectProperty);
            set => SetValue(CropRectProperty, value);
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Running)
            {
                // e.Scale is the change since the last update, so it is multiplied in; MoveTo then
                // re-clamps the offset for the new size.
                scale = Math.Max(1, scale * e.Scale);
                MoveTo(cropX, cropY);
            }
        }

        void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (e.StatusType == GestureStatus.Started)
            {
                panStartX = cropX;
                panStartY = cropY;
            }
            else if (e.StatusType == GestureStatus.Running && Width > 0 && Height > 0)
            {
                // Pixels become fractions by dividing by the scaled size: at width 300 and scale
                // 2, dragging 60 px left adds 0.1 to cropX. The size check avoids dividing by zero
                // before layout.
                MoveTo(panStartX - e.TotalX / (Width * scale), panStartY - e.TotalY / (Height * scale));
            }
        }

        void MoveTo(double x, double y)
        {
            var size = 1 / scale;
            // Keeps the visible part, 1/scale wide and high in fractions, inside the image: at
            // scale 2, cropX stays within 0..0.5.
            cropX = Math.Min(Math.Max(x, 0), 1 - size);
            cropY = Math.Min(Math.Max(y, 0), 1 - size);
            image.Scale = scale;
            image.TranslationX = -cropX * Width * scale;
            image.TranslationY = -cropY * Height * scale;
            CropRect = new Rectangle(cropX, cropY, size, size);
        }
    }
}
