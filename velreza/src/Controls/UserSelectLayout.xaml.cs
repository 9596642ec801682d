/*
 * Shows one UserSelectButton per user account in a flex layout and sizes the buttons as squares
 * from the space the layout is given. Setting ItemsSource rebuilds the children, hands each new
 * button the current Command, RemoveCommand and Managing values, and then sizes them. A later
 * change to Managing is pushed into the existing buttons. Command and RemoveCommand are read only
 * when the buttons are built.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

using Galnovik.Services.User.Authentication;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserSelectLayout : FlexLayout
    {
        public UserSelectLayout()
        {
            InitializeComponent();
            // The starting width request is 450 on tablets and 300 elsewhere; SizeChildren looks
            // for these exact widths to spot the extra layout pass.
            WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 450 : 300;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Each new allocation sizes the children again to fit.
            SizeChildren(width, height);
        }

        protected void SizeChildren(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Width is -1 until the first layout, which happens when ItemsSource is set earlier
            // than that; nothing is sized then.
            if (width == -1)
            {
                return;
            }

            // here's something confusing, because when we are full screen, OnSizeAllocated() gets called twice, once with setting the full height and max width, AND ONE WITH 
            // THE VALUES WE SET HERE!! so, for example, a 4'' tablet is 300x566, but the second OnSizeChanged will happen with 300 & 360, aka WEIRD VALUES :(
            // what all this does is skip the second pass, because there's just no way to tell the difference 
            if (height <= 350 && (width == 300 || width == 450))
            {
                // Example: a pass at 300 by 360 narrows the request to 225 (450 becomes 375) and
                // leaves the children at their current size.
                this.WidthRequest = (width == 300) ? 225 : 375;
                return;
            }

            // The square side is the smaller of half the width and a third of the height; 300 by
            // 566 gives min(150, 188.67) = 150, so about two buttons fit per row.
            var availableWidth = width / 2;
            var availableHeight = (height) / 3;
            var mirrorSize = Math.Min(availableWidth, availableHeight);
            // A height of 0 gives a side of 0, so the children are left unchanged.
            if (mirrorSize > 0)
            {
                foreach (var v in Children)
                {
                    v.HeightRequest = mirrorSize;
                    v.WidthRequest = mirrorSize;
                    // The negative left and right margins pull neighbouring buttons 5 units toward
                    // each other.
                    v.Margin = new Thickness(-5, 0, -5, 0);
                }
            }
        }

        public static BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource),
            typeof(IEnumerable<UserAccount>),
            typeof(UserSelectLayout),
            null,
            BindingMode.OneWay, propertyChanged: ItemsSourcePropertyChanged);

        public IEnumerable<UserAccount> ItemsSource
        {
            get => (IEnumerable<UserAccount>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// The enumerable is read once, here; only a whole new ItemsSource value rebuilds the
        /// buttons.
        /// </summary>
        static void ItemsSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (UserSelectLayout)bindable;
            if (layout is not null)
            {
                // Children are cleared on every change, so setting null leaves the layout empty.
                layout.Children.Clear();

                var users = (IEnumerable<UserAccount>)newValue;
                if (users != null)
                {
                    foreach (var user in users)
                    {
                        layout.Children.Add(new UserSelectButton
                        {
                            User = user,
                            Command = layout.Command,
                            RemoveCommand = layout.RemoveCommand,
                            Managing = layout.Managing
                        });
                    }
                }

                // The new buttons are sized from the current Width and Height, so they don't have
                // to wait for the next allocation.
                layout.SizeChildren(layout.Width, layout.Height);
            }
        }

        public static BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(UserSelectLayout), null, BindingMode.OneWay);
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public static BindableProperty RemoveCommandProperty = BindableProperty.Create(nameof(RemoveCommand), typeof(ICommand), typeof(UserSelectLayout), null, BindingMode.OneWay);
        public ICommand RemoveCommand
        {
            get => (ICommand)GetValue(RemoveCommandProperty);
            set => SetValue(RemoveCommandProperty, value);
        }

        public static BindableProperty ManagingProperty = BindableProperty.Create(nameof(Managing), typeof(bool), typeof(UserSelectLayout), null, propertyChanged: ManagingPropertyChanged);
        public bool Managing
        {
            get => (bool)GetValue(ManagingProperty);
            set => SetValue(ManagingProperty, value);
        }

        /// <summary>
        /// Only children that are UserSelectButton receive the new Managing value; any other child
        /// is skipped.
        /// </summary>
        static void ManagingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (UserSelectLayout)bindable;
            if (layout is not null)
            {
                foreach (var child in layout.Children)
                {
                    if (child is UserSelectButton selector)
                    {
                        selector.Managing = (bool)newValue;
                    }
                }
            }
        }
    }
}
