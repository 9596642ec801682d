/*
 * Scrolls one line of text sideways when it is wider than the control by placing two identical
 * labels side by side in a stack and sliding that stack left on a timer. The bindable properties
 * copy each text and font setting onto both labels so the two copies match. Size changes of the
 * control or of the first label, and attaching to or detaching from a parent, decide whether
 * scrolling starts or stops. Each pass begins after a 2000 ms hold, and once the stack has moved
 * one label width plus the gap it snaps back to zero and holds again. The timer ticks off the UI
 * thread, so the tick handler queues its view changes on the main thread.
 */
using System;
using System.Timers;

using velreza.Resources.Fonts;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextMarquee : ScrollView
    {
        #region Bindable Properities
        /// <summary>
        /// Each property below forwards a changed value to both labels through its static callback.
        /// The defaults are not pushed at creation, so the labels keep the values from
        /// InitializeLabels until a property first changes.
        /// </summary>
        public static BindableProperty TextProperty = BindableProperty.Create(
            propertyName: "Text",
            returnType: typeof(string),
            declaringType: typeof(TextMarquee),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: TextPropertyChanged);

        public static BindableProperty TextColorProperty = BindableProperty.Create(
            propertyName: "TextColor",
            returnType: typeof(Color),
            declaringType: typeof(TextMarquee),
            defaultValue: Color.Black,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: TextColorPropertyChanged);

        public static BindableProperty FontFamilyProperty = BindableProperty.Create(
            propertyName: "FontFamily",
            returnType: typeof(string),
            declaringType: typeof(TextMarquee),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: FontFamilyPropertyChanged);

        public static BindableProperty FontSizeProperty = BindableProperty.Create(
            propertyName: "FontSize",
            returnType: typeof(double),
            declaringType: typeof(TextMarquee),
            defaultValue: 12.0,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: FontSizePropertyChanged);

        public static BindableProperty FontAttributesProperty = BindableProperty.Create(
            propertyName: "FontAttributes",
            returnType: typeof(FontAttributes),
            declaringType: typeof(TextMarquee),
            defaultValue: FontAttributes.None,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: FontAttributesPropertyChanged);


        public static BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(
            propertyName: "VerticalTextAlignment",
            returnType: typeof(TextAlignment),
            declaringType: typeof(TextMarquee),
            defaultValue: TextAlignment.Center,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: VerticalTextAlignmentPropertyChanged);
        #endregion

        /// <summary>
        /// When true and the text fits, the second label is removed and the first is centred across
        /// the full width. It is read only inside StartAnimating, so a later change waits for the
        /// next start.
        /// </summary>
        public bool CenterIfTooSmall { get; set; }

        /// <summary>
        /// Public fields created by InitializeLabels. The second label follows the first after a
        /// gap of half the control width, so as the first scrolls out the second takes its place.
        /// </summary>
        public Label MarqueeLabel1;
        public Label MarqueeLabel2;

        /// <summary>
        /// Recreated by every successful StartAnimating and disposed by both StartAnimating and
        /// StopAnimating. Its Elapsed handler runs on a thread-pool thread every 50 ms.
        /// </summary>
        private Timer animationTimer;

        /// <summary>
        /// Serialises the pause countdown between timer ticks, which can run on different pool
        /// threads.
        /// </summary>
        private readonly object pauseTimerLock = new object();

        /// <summary>
        /// Milliseconds to hold still before each pass; at a 50 ms interval that is 40 ticks before
        /// the first move.
        /// </summary>
        private const double PauseDuration = 2000;
        /// <summary>
        /// Remaining hold in milliseconds. It counts down by the timer interval and is reset to
        /// PauseDuration on each start and after each wrap.
        /// </summary>
        private double pauseTimer;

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
        public string FontFamily
        {
            get => (string)GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }
        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }
        public FontAttributes FontAttributes
        {
            get => (FontAttributes)GetValue(FontAttributesProperty);
            set => SetValue(FontAttributesProperty, value);
        }
        public TextAlignment VerticalTextAlignment
        {
            get => (TextAlignment)GetValue(VerticalTextAlignmentProperty);
            set => SetValue(VerticalTextAlignmentProperty, value);
        }
        /// <summary>
        /// New text usually changes the first label's width, which raises LabelSizeChanged and
        /// re-decides whether to scroll.
        /// </summary>
        private static void TextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as TextMarquee;
            if (control != null)
            {
                control.MarqueeLabel1.Text = (string)newValue;
                control.MarqueeLabel2.Text = (string)newValue;
            }
        }
        private static void TextColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as TextMarquee;
            if (control != null)
            {
                control.MarqueeLabel1.TextColor = (Color)newValue;
                control.MarqueeLabel2.TextColor = (Color)newValue;
            }
        }

        private static void FontFamilyPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as TextMarquee;
            if (control != null)
            {
                control.MarqueeLabel1.FontFamily = (string)newValue;
                control.MarqueeLabel2.FontFamily = (string)newValue;
            }
        }
        /// <summary>
        /// A size change alters the label width as well, so it can also start or stop scrolling
        /// through LabelSizeChanged.
        /// </summary>
        private static void FontSizePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as TextMarquee;
            if (control != null)
            {
                control.MarqueeLabel1.FontSize = (double)newValue;
                control.MarqueeLabel2.FontSize = (double)newValue;
            }
        }
        private static void FontAttributesPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as TextMarquee;
            if (control != null)
            {
                control.MarqueeLabel1.FontAttributes = (FontAttributes)newValue;
                control.MarqueeLabel2.FontAttributes = (FontAttributes)newValue;
            }
        }
        private static void VerticalTextAlignmentPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as TextMarquee;
            if (control != null)
            {
                control.MarqueeLabel1.VerticalTextAlignment = (TextAlignment)newValue;
                control.MarqueeLabel2.VerticalTextAlignment = (TextAlignment)newValue;
            }
        }

        /// <summary>
        /// InitializeLabels must run before the children are added, because it creates both labels.
        /// Clearing first discards any children the markup put in the stack. Only the first label's
        /// size is watched because both labels carry the same text and font.
        /// </summary>
        public TextMarquee()
        {
            InitializeComponent();
            InitializeLabels();
            marqueeStackLayout.Children.Clear();
            marqueeStackLayout.Children.Add(MarqueeLabel1);
            marqueeStackLayout.Children.Add(MarqueeLabel2);

            MarqueeLabel1.SizeChanged += LabelSizeChanged;

            pauseTimer = PauseDuration;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Xamarin reports -1 before layout, so nothing is sized or started until real
            // dimensions arrive. The gap is half the width: a control 300 wide gives a gap of 150.
            if (width != -1 && height != -1)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    marqueeStackLayout.Spacing = width / 2;
                });

                StartAnimating();
            }
        }

        /// <summary>
        /// Detaching stops the timer so it does not keep ticking for a control that is no longer
        /// shown; reattaching restarts it.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();

            if (Parent == null)
            {
                StopAnimating();
            }
            else
            {
                StartAnimating();
            }
        }

        private void StartAnimating()
        {
            // Disposing any existing timer first keeps repeated starts from size and parent
            // changes from stacking timers.
            animationTimer?.Dispose();

            // Without a layout the method returns with no timer; OnSizeAllocated calls again once
            // a size is known.
            if (Width == -1 || Height == -1)
            {
                return;
            }

            // Rounding to five places keeps tiny floating-point differences from making an exactly
            // fitting label count as overflowing. Example: control 200 wide, label 180 fits and
            // stays still; label 240 scrolls.
            if (Math.Round(Width, 5) >= Math.Round(MarqueeLabel1.Width, 5))
            {
                // Still called when no timer was running, to hide the second label and reset the
                // offset.
                StopAnimating();

                if (CenterIfTooSmall)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The duplicate label is removed rather than hidden so the first label can
                        // fill and centre across the whole width. Scrolling adds it back.
                        marqueeStackLayout.Children.Remove(MarqueeLabel2);
                        MarqueeLabel1.HorizontalTextAlignment = TextAlignment.Center;
                        MarqueeLabel1.HorizontalOptions = LayoutOptions.FillAndExpand;
                    });
                }

                return;
            }

            // Undoes the centred layout: the second label goes back into the stack, the first is
            // left-aligned and no longer expanded, and the stack returns to offset zero.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!marqueeStackLayout.Children.Contains(MarqueeLabel2))
                {
                    marqueeStackLayout.Children.Add(MarqueeLabel2);
                }
                MarqueeLabel1.HorizontalTextAlignment = TextAlignment.Start;
                MarqueeLabel1.HorizontalOptions = LayoutOptions.Fill;
                MarqueeLabel2.IsVisible = true;
                marqueeStackLayout.TranslationX = 0;
            });

            // Moving 3 units every 50 ms scrolls at 60 units per second.
            animationTimer =
                new Timer
                {
                    Interval = 50,
                };
            animationTimer.Elapsed += AnimationTimerElapsed;
            // Every start holds the text at offset zero for the full 2000 ms before the first
            // move.
            pauseTimer = PauseDuration;
            animationTimer.Start();
        }

        /// <summary>
        /// The second label stays in the stack but hidden. The timer is disposed at once, while the
        /// view reset is queued on the main thread.
        /// </summary>
        private void StopAnimating()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                MarqueeLabel2.IsVisible = false;
                marqueeStackLayout.TranslationX = 0;
            });
            animationTimer?.Dispose();
        }

        private void AnimationTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // During the hold a tick only counts down and queues no view work.
            lock (pauseTimerLock)
            {
                if (pauseTimer > 0)
                {
                    pauseTimer -= animationTimer.Interval;
                    return;
                }
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                marqueeStackLayout.TranslationX -= 3;

                // Wrap point: after the stack moves one label width plus the gap, the second label
                // sits where the first began, so resetting to 0 shows the same picture. Example:
                // label 400 and gap 150 reset once the offset passes 550, on the 184th moving
                // tick, and then hold again.
                if (Math.Abs(marqueeStackLayout.TranslationX) > MarqueeLabel1.Width + marqueeStackLayout.Spacing)
                {
                    marqueeStackLayout.TranslationX = 0;
                    pauseTimer = PauseDuration;
                }
            });
        }

        /// <summary>
        /// Uses the same rounded comparison as StartAnimating: scroll only when the label is
        /// strictly wider than the control.
        /// </summary>
        private void LabelSizeChanged(object sender, EventArgs e)
        {
            if (Math.Round(MarqueeLabel1.Width, 5) > Math.Round(Width, 5))
            {
                StartAnimating();
                return;
            }

            StopAnimating();
        }

        /// <summary>
        /// Virtual, so a subclass can build the labels differently, but it must assign both fields
        /// because the constructor adds them to the stack. It runs from the base constructor, so an
        /// override executes before a derived constructor body.
        /// </summary>
        public virtual void InitializeLabels()
        {
            MarqueeLabel1 =
                new Label()
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    LineBreakMode = LineBreakMode.NoWrap,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontFamily = FontResource.GetFontByName("9PatchFont-Standard-Medium"),
                };
            MarqueeLabel2 =
                new Label()
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    LineBreakMode = LineBreakMode.NoWrap,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontFamily = FontResource.GetFontByName("9PatchFont-Standard-Medium"),
                };
        }
    }
}
