// Stand-in for Xamarin.Forms.Platform.Android's renderer bases that velreza.Android derives from. They
// compile and register through [assembly: ExportRenderer]; the headless platform creates none (nothing is drawn).
using System;
using System.ComponentModel;
using Android.Content;
using Android.Widget;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IRegisterable where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context)
            : base(context)
        {
        }

        /// <summary>
        /// No member of this stub sets Element or raises OnElementChanged, so Element stays null.
        /// In Xamarin.Forms, SetElement does both.
        /// </summary>
        public TElement Element { get; private set; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context)
            : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            // This stub only stores the control. Xamarin.Forms also adds it as the renderer's
            // child view.
            Control = control;
        }
    }

    public class LabelRenderer : ViewRenderer<Label, TextView>
    {
        public LabelRenderer(Context context)
            : base(context)
        {
        }
    }

    public class DatePickerRenderer : ViewRenderer<DatePicker, EditText>
    {
        public DatePickerRenderer(Context context)
            : base(context)
        {
        }
    }

    public class PickerRenderer : ViewRenderer<Picker, EditText>
    {
        public PickerRenderer(Context context)
            : base(context)
        {
        }
    }

    public class TableViewRenderer : ViewRenderer<TableView, global::Android.Widget.ListView>
    {
        public TableViewRenderer(Context context)
            : base(context)
        {
        }
    }

    public class ScrollViewRenderer : global::Android.Views.ViewGroup, IRegisterable
    {
        public ScrollViewRenderer(Context context)
            : base(context)
        {
        }
    }

    /// <summary>
    /// ToPixels ignores its context, unlike Xamarin.Forms, which reads the density from the
    /// context's display metrics.
    /// </summary>
    public static class ContextExtensions
    {
        /// <summary>Device-independent units to pixels at the phone's density (2.75).</summary>
        public static float ToPixels(this Context self, double dp) => (float)(dp * AndroidDeviceInfo.Density);
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    public class FrameRenderer : global::Android.Views.ViewGroup, IRegisterable
    {
        public FrameRenderer(Context context)
            : base(context)
        {
        }

        protected global::Android.Views.ViewGroup Control => this;

        protected Frame Element { get; private set; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }
}
