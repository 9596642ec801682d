/*
 * A ContentView that hosts a SkiaSharp canvas and redraws it whenever the bindable CurrentProgress
 * value changes. The property-changed callback invalidates the inner canvas, which makes it paint
 * again. OnPaintSurface then re-raises that paint event as PaintSurface, so subscribers draw the
 * frame for the current progress.
 */
using System;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
	public partial class AnimatableCanvas : ContentView
    {
        public static BindableProperty CurrentProgressProperty = BindableProperty.Create(nameof(CurrentProgress), typeof(double), typeof(AnimatableCanvas), 0.0, BindingMode.TwoWay, propertyChanged: CurrentProgressPropertyChanged);

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public double CurrentProgress
        {
            get { return (double)GetValue(CurrentProgressProperty); }
            set { SetValue(CurrentProgressProperty, value); }
        }

        private static void CurrentProgressPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var thisView = (AnimatableCanvas)bindable;
            if (thisView != null)
            {
                thisView.CurrentProgress = (double)newValue;
                // Invalidating schedules a repaint, which runs OnPaintSurface and so the
                // PaintSurface handlers with the new progress value.
                thisView.canvas.InvalidateSurface();
            };
        }

        public AnimatableCanvas()
        {
            InitializeComponent();
        }

        void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // Re-raised with this view as the sender, so handlers receive the AnimatableCanvas
            // rather than the inner canvas.
            PaintSurface?.Invoke(this, e);
        }
    }
}
