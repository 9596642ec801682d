/*
 * Base content page that places caller-supplied views into two grids defined in its XAML: the main
 * content goes into rootGridBase and an overlay view into overlayGrid, both at column 0, row 0.
 * Each bindable property's change handler removes the previous view from its grid before adding
 * the new one, so assigning new content replaces the old view rather than stacking on it.
 * OverlayVisible toggles the overlay grid's visibility and, on iOS, turns its light blur on or
 * off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GalnovikPageBase : ContentPage
    {
        public GalnovikPageBase()
        {
            // Builds the XAML tree that provides rootGridBase and overlayGrid, which the
            // property-changed handlers below add views to and remove views from.
            InitializeComponent();
        }

        //content property for adding child views to the page content area
        public static BindableProperty BasePageContentProperty = BindableProperty.Create(nameof(BasePageContent), typeof(View), typeof(GalnovikPageBase), default(View), propertyChanged: BasePageContentPropertyChanged);
        public View BasePageContent
        {
            get => (View)GetValue(BasePageContentProperty);
            set => SetValue(BasePageContentProperty, value);
        }

        private static void BasePageContentPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as GalnovikPageBase;

            // Removal is guarded by Contains, so an old view that is no longer in the grid is
            // skipped rather than removed.
            if (oldValue != null)
            {
                View oldView = (View)oldValue;
                if (control.rootGridBase.Children.Contains(oldView))
                {
                    control.rootGridBase.Children.Remove(oldView);
                }
            }

            if (newValue != null)
            {
                var newView = (View)newValue;

                // Goes into column 0, row 0 of the grid; setting the property to null only clears
                // the old view and adds nothing.
                control.rootGridBase.Children.Add(newView, 0, 0);
            }
        }

        //content property for adding overlay content next to content area
        public static BindableProperty BasePageOverlayProperty = BindableProperty.Create(nameof(BasePageOverlay), typeof(View), typeof(GalnovikPageBase), default(View), propertyChanged: BasePageOverlayPropertyChanged);
        public View BasePageOverlay
        {
            get => (View)GetValue(BasePageOverlayProperty);
            set => SetValue(BasePageOverlayProperty, value);
        }

        private static void BasePageOverlayPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as GalnovikPageBase;

            if (oldValue != null)
            {
                View oldView = (View)oldValue;
                if (control.overlayGrid.Children.Contains(oldView))
                {
                    control.overlayGrid.Children.Remove(oldView);
                }
            }

            if (newValue != null)
            {
                var newView = (View)newValue;

                // Same replace-then-add pattern as the content handler, but targeting overlayGrid.
                control.overlayGrid.Children.Add(newView, 0, 0);
            }
        }

        public static BindableProperty OverlayVisibleProperty = BindableProperty.Create(nameof(OverlayVisible), typeof(bool), typeof(GalnovikPageBase), false, propertyChanged: OverlayVisiblePropertyChanged);
        public bool OverlayVisible
        {
            get => (bool)GetValue(OverlayVisibleProperty);
            set => SetValue(OverlayVisibleProperty, value);
        }

        private static void OverlayVisiblePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as GalnovikPageBase;

            // Visibility and blur follow the same flag: true shows the grid with a light blur on
            // iOS, and false hides it and sets the blur style to none.
            if (newValue != null)
            {
                control.overlayGrid.IsVisible = (bool)newValue;
                control.overlayGrid.On<iOS>().UseBlurEffect((bool)newValue ? BlurEffectStyle.Light : BlurEffectStyle.None);
            }
        }
    }
}
