/*
 * A Grid control that shows caller-supplied content above a bottom pill button, with an optional
 * time pill, a cancel button and a loading spinner. Each bindable property has a static change
 * callback that copies the new value onto a named child from the XAML. Setting ToggleLoading to
 * true or false starts or stops a System.Timers.Timer. On each tick the timer advances a shared
 * angle and hands the spinner rotation to the main thread. OnParentSet stops the timer when the
 * control is detached and restarts it on reattach if loading is still on.
 */
using System;
using System.Windows.Input;
using Galnovik.XamarinForms.Themes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BottomPillLayout : Grid
    {
        /// <summary>
        /// Spinner rotation in degrees. It is written by the timer callback and read by the
        /// main-thread rotation update. After each step it is wrapped back to at most 360.
        /// </summary>
        double spinnerAngle;
        /// <summary>
        /// Base degrees per tick. It stays zero until StartAnimating sets it to SpinnerSpeed /
        /// AnimationFPS, which is 500 / 30 ≈ 16.67.
        /// </summary>
        double spinnerStep;
        const int AnimationFPS = 30;
        /// <summary>
        /// Base spinner speed in degrees per second; dividing it by AnimationFPS gives the per-tick
        /// step.
        /// </summary>
        const double SpinnerSpeed = 500;

        /// <summary>
        /// Elapsed is raised off the UI thread, so SpinnerUpdate must marshal any view change to
        /// the main thread.
        /// </summary>
        readonly System.Timers.Timer animationTimer;

        public BottomPillLayout()
        {
            // Must run first, because every named element used below is created here.
            InitializeComponent();

            // The time pill starts with both side paddings off and the button with its right
            // padding off; TimeIsVisiblePropertyChanged and the animation methods later change the
            // button's flags.
            timePill.PillRenderer.PadLeft = false;
            timePill.PillRenderer.PadRight = false;
            pillButton.PillRenderer.PadRight = false;

            // The interval is 1000 / 30 ≈ 33.3 ms, and Enabled = false means nothing ticks until
            // Start is called.
            animationTimer = new System.Timers.Timer(1000.0 / AnimationFPS) { Enabled = false };

            animationTimer.Elapsed += SpinnerUpdate;

            // Keeps rightPaddingColumn as wide as row0Height is tall, so a row 48 units high gives
            // a column 48 units wide.
            row0Height.SizeChanged += (sender, args) =>
            {
                rightPaddingColumn.Width = new GridLength(row0Height.Height);
            };

            // Places the cancel button container just right of the centred pill: x = parent width
            // / 2 + pill width / 2 + 20. For a 400-wide parent and a 200-wide pill that gives 200
            // + 100 + 20 = 320. The constraint is set again on each size change of the pill.
            pillButton.SizeChanged += (_, args) =>
            {
                RelativeLayout.SetXConstraint(cancelButtonContainer,
                    Constraint.RelativeToParent((parent) => parent.Width / 2 + pillButton.Width / 2 + 20));
            };

            // On tablets the three row heights are multiplied by 1.5 and keep their unit type, so
            // an absolute 60 becomes 90 and a star 1* becomes 1.5*. The button width request and
            // the font size are scaled by the same factor.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                baseGridRow1.Height = new GridLength(1.5 * baseGridRow1.Height.Value, baseGridRow1.Height.GridUnitType);
                pillGridRow0.Height = new GridLength(1.5 * pillGridRow0.Height.Value, pillGridRow0.Height.GridUnitType);
                pillGridRow1.Height = new GridLength(1.5 * pillGridRow1.Height.Value, pillGridRow1.Height.GridUnitType);
                pillButton.WidthRequest *= 1.5;
                pillButtonText.FontSize *= 1.5;
            }
        }

        ~BottomPillLayout()
        {
            // Detaches SpinnerUpdate from the timer's Elapsed event when this instance is
            // finalized.
            animationTimer.Elapsed -= SpinnerUpdate;
        }

        /// <summary>
        /// Without the stop, a detached control would keep ticking and posting rotations. Without
        /// the restart, a control reattached while ToggleLoading is still true would show a frozen
        /// spinner, because the stop on detach is not undone by any property change.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent == null)
            {
                animationTimer.Stop();
            }
            else if (ToggleLoading)
            {
                animationTimer.Start();
            }
        }

        #region Dependency Properties

        /// <summary>
        /// The command is forwarded to pillButton.Command; a null value is not forwarded, so the
        /// button keeps its previous command.
        /// </summary>
        public static readonly BindableProperty ButtonCommandProperty = BindableProperty.Create(
            propertyName: nameof(ButtonCommand),
            returnType: typeof(ICommand),
            declaringType: typeof(BottomPillLayout),
            defaultValue: default(ICommand),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: ButtonCommandPropertyChanged);

        public static readonly BindableProperty CancelCommandProperty = BindableProperty.Create(
            propertyName: nameof(CancelCommand),
            returnType: typeof(ICommand),
            declaringType: typeof(BottomPillLayout),
            defaultValue: default(ICommand),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: CancelCommandPropertyChanged);

        /// <summary>
        /// Toggles cancelButtonContainer visibility. The callback runs only on an actual change, so
        /// while the value stays at its false default, visibility is whatever the XAML sets.
        /// </summary>
        public static readonly BindableProperty HasCancelButtonProperty = BindableProperty.Create(
            propertyName: nameof(HasCancelButton),
            returnType: typeof(bool),
            declaringType: typeof(BottomPillLayout),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: HasCancelButtonPropertyChanged);

        public static readonly BindableProperty LayoutContentProperty = BindableProperty.Create(
            propertyName: nameof(LayoutContent),
            returnType: typeof(View),
            declaringType: typeof(BottomPillLayout),
            defaultValue: default(View),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: LayoutContentPropertyChanged);

        public static readonly BindableProperty ButtonEnabledProperty = BindableProperty.Create(
            propertyName: nameof(ButtonEnabled),
            returnType: typeof(bool),
            declaringType: typeof(BottomPillLayout),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: ButtonEnabledPropertyChanged);

        /// <summary>
        /// Inverse of bottomLayout visibility. It writes the same IsVisible as ButtonVisible, so
        /// whichever of the two was set last decides.
        /// </summary>
        public bool Hide
        {
            get { return (bool)GetValue(HideProperty); }
            set { SetValue(HideProperty, value); }
        }
        public static readonly BindableProperty HideProperty =
            BindableProperty.Create("Hide", typeof(bool), typeof(BottomPillLayout), false, BindingMode.TwoWay, null, HidePropertyChanged, null, null, null);

        public static readonly BindableProperty ButtonTextProperty = BindableProperty.Create(
            propertyName: nameof(ButtonText),
            returnType: typeof(string),
            declaringType: typeof(BottomPillLayout),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: ButtonTextPropertyChanged);

        public static readonly BindableProperty ButtonTextColorProperty = BindableProperty.Create(
            propertyName: nameof(ButtonTextColor),
            returnType: typeof(Color),
            declaringType: typeof(BottomPillLayout),
            defaultValue: Color.White,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: ButtonTextColorPropertyChanged);

        /// <summary>
        /// The default colour is looked up from DarkTheme when the type is initialized.
        /// StopAnimating puts this value back on the button after loading ends.
        /// </summary>
        public static readonly BindableProperty ButtonColorProperty = BindableProperty.Create(
            propertyName: nameof(ButtonColor),
            returnType: typeof(Color),
            declaringType: typeof(BottomPillLayout),
            defaultValue: DarkTheme.GetXColorByName("PrimaryMain"),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: ButtonColorPropertyChanged);

        public static readonly BindableProperty ButtonTimeProperty = BindableProperty.Create(
            propertyName: nameof(ButtonTime),
            returnType: typeof(string),
            declaringType: typeof(BottomPillLayout),
            defaultValue: "00:00",
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: ButtonTimePropertyChanged);

        /*
         * Property to determine if the time is visible. If the time is not visible, the button text also takes the time column.
         */
        public static readonly BindableProperty TimeIsVisibleProperty = BindableProperty.Create(
            propertyName: nameof(TimeIsVisible),
            returnType: typeof(bool),
            declaringType: typeof(BottomPillLayout),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: TimeIsVisiblePropertyChanged);

        /// <summary>
        /// Drives the spinner: a change to true calls StartAnimating, and a change to false calls
        /// StopAnimating.
        /// </summary>
        public static readonly BindableProperty ToggleLoadingProperty = BindableProperty.Create(
            propertyName: nameof(ToggleLoading),
            returnType: typeof(bool),
            declaringType: typeof(BottomPillLayout),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: ToggleLoadingPropertyChanged);

        /**
         * If false, hide the bottom layout with the pill button
         */
        public static readonly BindableProperty ButtonVisibleProperty = BindableProperty.Create(
            propertyName: nameof(ButtonVisible),
            returnType: typeof(bool),
            declaringType: typeof(BottomPillLayout),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: ButtonVisiblePropertyChanged);

        #endregion

        #region Implementation
        /// <summary>
        /// Reports the laid-out height of bottomLayout as it is now, not a requested size.
        /// </summary>
        public double BottomLayoutHeight => bottomLayout.Height;
        public View LayoutContent
        {
            get => (View)GetValue(LayoutContentProperty);
            set => SetValue(LayoutContentProperty, value);
        }

        public bool ButtonEnabled
        {
            get => (bool)GetValue(ButtonEnabledProperty);
            set => SetValue(ButtonEnabledProperty, value);
        }

        public ICommand ButtonCommand
        {
            get => (ICommand)GetValue(ButtonCommandProperty);
            set => SetValue(ButtonCommandProperty, value);
        }

        public ICommand CancelCommand
        {
            get => (ICommand)GetValue(CancelCommandProperty);
            set => SetValue(CancelCommandProperty, value);
        }

        public bool HasCancelButton
        {
            get => (bool)GetValue(HasCancelButtonProperty);
            set => SetValue(HasCancelButtonProperty, value);
        }

        public string ButtonText
        {
            get => (string)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public Color ButtonTextColor
        {
            get => (Color)GetValue(ButtonTextColorProperty);
            set => SetValue(ButtonTextColorProperty, value);
        }

        public Color ButtonColor
        {
            get => (Color)GetValue(ButtonColorProperty);
            set => SetValue(ButtonColorProperty, value);
        }

        public string ButtonTime
        {
            get => (string)GetValue(ButtonTimeProperty);
            set => SetValue(ButtonTimeProperty, value);
        }

        public bool TimeIsVisible
        {
            get => (bool)GetValue(TimeIsVisibleProperty);
            set => SetValue(TimeIsVisibleProperty, value);
        }

        public bool ToggleLoading
        {
            get => (bool)GetValue(ToggleLoadingProperty);
            set => SetValue(ToggleLoadingProperty, value);
        }

        public bool ButtonVisible
        {
            get => (bool)GetValue(ButtonVisibleProperty);
            set => SetValue(ButtonVisibleProperty, value);
        }

        /// <summary>
        /// Replaces the caller's view in bottomPillLayoutGrid: the old view is removed if present,
        /// and the new one is added, after which the spinner is moved back on top.
        /// </summary>
        static void LayoutContentPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;

            // remove old value
            var oldview = oldValue as View;
            // The old view is removed only while the grid still holds it, so content already taken
            // out elsewhere causes no error.
            if (oldValue != null)
            {
                if (layout.bottomPillLayoutGrid.Children.Contains(oldview))
                {
                    layout.bottomPillLayoutGrid.Children.Remove(oldview);
                }
            }

            // set new value
            var newView = newValue as View;
            if (newView != null)
            {
                // Left 0, right 1, top 0, bottom 2 puts the content in column 0, spanning rows 0
                // and 1.
                layout.bottomPillLayoutGrid.Children.Add(newView, 0, 1, 0, 2);

                // push the loading signal to front
                var spinnerViews = layout.bottomPillLayoutGrid.Children[0];

                // Children[0] is treated as the spinner container. Removing it and adding it again
                // puts it last, so it is drawn above the content just added.
                layout.bottomPillLayoutGrid.Children.Remove(spinnerViews);
                layout.bottomPillLayoutGrid.Children.Add(spinnerViews); //add to end of Children's collection
            }
        }

        static void ButtonTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            // Null values are not forwarded, so pillButtonText keeps its earlier text when the
            // property is cleared; the other forwarding callbacks below follow the same pattern.
            if ((newValue != null) && newValue != oldValue)
            {
                layout.pillButtonText.Text = (string)newValue;
            }
        }

        static void ButtonCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if ((newValue != null) && newValue != oldValue)
            {
                layout.pillButton.Command = (ICommand)newValue;
            }
        }

        static void CancelCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if ((newValue != null) && newValue != oldValue)
            {
                layout.cancelButton.Command = (ICommand)newValue;
            }
        }

        static void HasCancelButtonPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if ((newValue != null) && newValue != oldValue)
            {
                layout.cancelButtonContainer.IsVisible = (bool)newValue;
            }
        }

        static void ButtonEnabledPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if ((newValue != null) && newValue != oldValue)
            {
                layout.pillButton.IsEnabled = (bool)newValue;
            }
        }

        static void ButtonTextColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if ((newValue != null) && newValue != oldValue)
            {
                layout.pillButtonText.TextColor = (Color)newValue;
            }
        }

        static void ButtonColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if ((newValue != null) && newValue != oldValue)
            {
                layout.pillButton.BackgroundColor = (Color)newValue;
            }
        }

        static void ButtonTimePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if ((newValue != null) && newValue != oldValue)
            {
                layout.pillButtonTime.Text = (string)newValue;
            }
        }

        /// <summary>
        /// Switches the pill between two layouts. With the time pill shown, the text spans one
        /// column. With it hidden, the text takes the time column too (span 2), and the button
        /// turns its right padding on.
        /// </summary>
        static void TimeIsVisiblePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if ((newValue != null) && newValue != oldValue)
            {
                layout.timePill.IsVisible = (bool)newValue;
                Grid.SetColumnSpan(layout.pillButtonText, (bool)newValue ? 1 : 2);
                if ((bool)newValue)
                {
                    layout.pillButton.PillRenderer.PadRight = false;
                    // rightPaddingColumn is synced again here because the row's SizeChanged
                    // handler only fires when the row height changes.
                    layout.rightPaddingColumn.Width = new GridLength(layout.row0Height.Height);
                }
                else
                {
                    layout.pillButton.PillRenderer.PadRight = true;
                }
            }
        }

        static void ToggleLoadingPropertyChanged(
           BindableObject bindable,
           object oldValue,
           object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if (layout is null || oldValue == newValue)
            {
                return;
            }

            // The value is unboxed as bool: true starts the spinner and recolours the button, and
            // false restores them.
            if ((bool)newValue)
            {
                layout.StartAnimating();
            }
            else
            {
                layout.StopAnimating();
            }
        }

        static void ButtonVisiblePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if (layout is null || oldValue == newValue)
            {
                return;
            }

            // Shares bottomLayout.IsVisible with Hide, which sets the inverse.
            layout.bottomLayout.IsVisible = (bool)newValue;
        }

        static void HidePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BottomPillLayout)bindable;
            if (layout is null)
            {
                return;
            }

            // Runs on every set, so Hide = true hides the bottom layout and Hide = false shows it
            // again.
            layout.bottomLayout.IsVisible = !(bool)newValue;
        }

        /// <summary>
        /// Switches the button to the loading look. It gets the theme's darker colour and both
        /// paddings are turned off. The step is computed before the timer starts, so the first tick
        /// already moves the spinner.
        /// </summary>
        void StartAnimating()
        {
            pillButton.BackgroundColor = DarkTheme.GetXColorByName("PrimaryDark");
            pillButton.PillRenderer.PadRight = false;
            pillButton.PillRenderer.PadLeft = false;

            // 500 / 30 ≈ 16.67 degrees per tick before easing.
            spinnerStep = SpinnerSpeed / AnimationFPS;

            animationTimer.Start();
            this.spinnerCircle.IsVisible = true;
            this.spinner.IsVisible = true;
        }

        void StopAnimating()
        {
            // Restores the bound ButtonColor, so a colour set during loading shows once loading
            // stops. Both paddings are then turned on.
            pillButton.BackgroundColor = ButtonColor;
            this.spinnerCircle.IsVisible = false;
            this.spinner.IsVisible =false;
            animationTimer.Stop();
            pillButton.PillRenderer.PadRight = true;
            pillButton.PillRenderer.PadLeft = true;
        }

        void SpinnerUpdate(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Eases the speed once per turn: the multiplier 0.25·sin(2π·angle/360 + 1.5) + 0.75
            // lies between 0.5 and 1.0. At angle 0, sin(1.5) ≈ 0.997, giving ≈ 0.999 × 16.67 ≈
            // 16.65 degrees. Near 184 degrees the phase reaches 3π/2, giving 0.5 × 16.67 ≈ 8.33.
            // That is roughly 250 to 500 degrees per second.
            spinnerAngle += spinnerStep * (0.25 * System.Math.Sin(2 * System.Math.PI * (spinnerAngle / 360) + 1.5) + 0.75);
            // Subtracting 360 once is enough, because a single step never exceeds 16.67 degrees.
            if (spinnerAngle > 360)
            {
                spinnerAngle -= 360;
            }

            // Rotation is a view property, so it is set on the main thread. The closure reads
            // spinnerAngle when it runs, which can already reflect a later tick.
            Device.BeginInvokeOnMainThread(() =>
            {
                spinner.Rotation = spinnerAngle;
            });
        }
        #endregion
    }
}
