/*
 * Keeps a Frame at a fixed height-to-width ratio by adjusting its layout each time it is given a
 * size. OnSizeAllocated derives one dimension from the other using AspectRatio and AspectType. It
 * then either shrinks the frame through a size request, or keeps the allocated size and pads away
 * the surplus, placed according to this type's own VerticalOptions or HorizontalOptions.
 */
#pragma warning disable SA1600 // Elements should be documented
using System;
using Xamarin.Forms;

namespace velreza.Controls {
    public class KeepAspectFrame : Frame {
        /// <summary>
        /// A plain property rather than a bindable one, so it cannot be a binding target, and
        /// changing it does not by itself start a new layout pass.
        /// </summary>
        public bool UsePadding { get; set; }

        /// <summary>
        /// Registered on this type, it hides View's own VerticalOptions. Code that reads the
        /// property through a View reference sees the inherited one, while OnSizeAllocated reads
        /// this one to choose where the padding goes.
        /// </summary>
        public static BindableProperty VerticalOptionsProperty = BindableProperty.Create(
            nameof(VerticalOptions),
            typeof(LayoutOptions),
            typeof(KeepAspectFrame),
            defaultValue: LayoutOptions.Center,
            defaultBindingMode: BindingMode.TwoWay);

        public LayoutOptions VerticalOptions {
            get => (LayoutOptions)GetValue(VerticalOptionsProperty);
            set => SetValue(VerticalOptionsProperty, value);
        }

        public static BindableProperty HorizontalOptionsProperty = BindableProperty.Create(
            nameof(HorizontalOptions),
            typeof(LayoutOptions),
            typeof(KeepAspectFrame),
            defaultValue: LayoutOptions.Center,
            defaultBindingMode: BindingMode.TwoWay);

        public LayoutOptions HorizontalOptions {
            get => (LayoutOptions)GetValue(HorizontalOptionsProperty);
            set => SetValue(HorizontalOptionsProperty, value);
        }

        public static BindableProperty AspectTypeProperty = BindableProperty.Create(
            nameof(AspectType),
            typeof(AspectTypes),
            typeof(KeepAspectFrame),
            defaultValue: AspectTypes.WidthControlsHeight,
            defaultBindingMode: BindingMode.TwoWay);

        public AspectTypes AspectType {
            get => (AspectTypes)GetValue(AspectTypeProperty);
            set => SetValue(AspectTypeProperty, value);
        }

        /// <summary>
        /// Read as height divided by width in both modes: 1.0 gives a square, and 0.5 gives a shape
        /// twice as wide as it is tall.
        /// </summary>
        public static BindableProperty AspectRatioProperty = BindableProperty.Create(
            nameof(AspectRatio),
            typeof(Double),
            typeof(KeepAspectFrame),
            defaultValue: 1.0,
            defaultBindingMode: BindingMode.TwoWay);

        public Double AspectRatio {
            get => (Double)GetValue(AspectRatioProperty);
            set => SetValue(AspectRatioProperty, value);
        }

        public enum AspectTypes {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
        };

        /// <summary>
        /// The adjustment happens before the base call, so the base class lays out with the
        /// adjusted width or height, or with the new Padding.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height) {
            switch (AspectType) {
                case AspectTypes.WidthControlsHeight:
                    // For example, a width of 200 with a ratio of 0.75 asks for a height of 150.
                    var newHeight = width * AspectRatio;
                    if (UsePadding) {
                        // Equals compares the whole LayoutOptions value, so StartAndExpand does
                        // not match Start and falls through to the centered branch.
                        if (VerticalOptions.Equals(LayoutOptions.Start)) // Top
                        {
                            Padding = new Thickness(0, 0, 0, height - newHeight);
                        }
                        else if (VerticalOptions.Equals(LayoutOptions.End)) // Bottom
                        {
                            Padding = new Thickness(0, height - newHeight, 0, 0);
                        }
                        else // Center
                        {
                            // With a height of 250 and a newHeight of 150, the surplus of 100 is
                            // split into 50 above and 50 below.
                            Padding = new Thickness(0, (height - newHeight) / 2, 0, (height - newHeight) / 2);
                        }
                    }
                    else {
                        // Besides passing the new height to the base class, HeightRequest asks the
                        // parent to allocate this height on its next layout.
                        height = newHeight;
                        HeightRequest = height;
                    }
                    break;
                case AspectTypes.HeightControlsWidth:
                    // Dividing keeps the ratio's meaning as height over width: a height of 300
                    // with a ratio of 1.5 gives a width of 200.
                    var newWidth = height / AspectRatio;
                    if (UsePadding) {
                        if (HorizontalOptions.Equals(LayoutOptions.Start)) // Left
                        {
                            Padding = new Thickness(0, 0, width - newWidth, 0);
                        }
                        else if (HorizontalOptions.Equals(LayoutOptions.End)) // Right
                        {
                            Padding = new Thickness(width - newWidth, 0, 0, 0);
                        }
                        else // Center
                        {
                            Padding = new Thickness((width - newWidth) / 2, 0, (width - newWidth) / 2, 0);
                        }
                    }
                    else {
                        width = newWidth;
                        WidthRequest = width;
                    }
                    break;
                case AspectTypes.None:
                default:
                    break;
            }
            // Receives the original allocation when padding is used or AspectType is None, and
            // otherwise the recomputed dimension.
            base.OnSizeAllocated(width, height);
        }
    }
}
