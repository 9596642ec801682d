// Stand-in for Xamarin.CommunityToolkit (not served here): the members velreza calls.
// Expander shows its Header and, while IsExpanded, its Content under it. Tapping the header
// toggles IsExpanded and then raises Tapped.
using System;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]

namespace Xamarin.CommunityToolkit.UI.Views
{
    [ContentProperty(nameof(Content))]
    public class Expander : StackLayout
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(View), typeof(Expander), null, propertyChanged: OnHeaderChanged);
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(Expander), null, propertyChanged: OnContentChanged);
        public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((Expander)b).ShowContent());
        /// <summary>
        /// This stub ignores ExpandAnimationLength: content is added or removed at once, whereas
        /// the toolkit's Expander animates expanding and collapsing over this many milliseconds.
        /// </summary>
        public static readonly BindableProperty ExpandAnimationLengthProperty = BindableProperty.Create(nameof(ExpandAnimationLength), typeof(uint), typeof(Expander), 250u);

        readonly TapGestureRecognizer headerTap = new TapGestureRecognizer();

        public event EventHandler Tapped;

        public Expander()
        {
            Spacing = 0;
            headerTap.Tapped += (sender, args) =>
            {
                IsExpanded = !IsExpanded;
                Tapped?.Invoke(this, EventArgs.Empty);
            };
        }

        public View Header
        {
            get => (View)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public uint ExpandAnimationLength
        {
            get => (uint)GetValue(ExpandAnimationLengthProperty);
            set => SetValue(ExpandAnimationLengthProperty, value);
        }

        static void OnHeaderChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var expander = (Expander)bindable;
            if (oldValue is View oldHeader)
            {
                oldHeader.GestureRecognizers.Remove(expander.headerTap);
                expander.Children.Remove(oldHeader);
            }
            if (newValue is View header)
            {
                header.GestureRecognizers.Add(expander.headerTap);
                expander.Children.Insert(0, header);
            }
        }

        static void OnContentChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var expander = (Expander)bindable;
            if (oldValue is View oldContent)
                expander.Children.Remove(oldContent);
            expander.ShowContent();
        }

        void ShowContent()
        {
            if (Content == null) return;
            if (IsExpanded && !Children.Contains(Content))
                Children.Add(Content);
            else if (!IsExpanded)
                Children.Remove(Content);
        }
    }
}
