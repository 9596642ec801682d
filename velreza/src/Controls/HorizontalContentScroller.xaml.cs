/*
 * Shows a title above two horizontal lists: content entries wrapped in ContentBucketItem objects
 * that carry the title as their bucket name, and community challenges bound as they are. Bindable
 * properties drive the control. Contents wraps each entry with the label's current text, and a
 * later Title change rewrites the names on items already wrapped, so both orders of setting end
 * with matching names. Each list is made visible only when a non-empty list arrives. On tablets,
 * absolute row heights and the title font are scaled by 1.5.
 */
using Galnovik.Services.Content;
using Galnovik.Services.User;
using System.Collections.Generic;
using System.Resources;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HorizontalContentScroller : Grid
    {
        public HorizontalContentScroller()
        {
            InitializeComponent();

            // make rows higher on ipad
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // Only rows with absolute heights are scaled, so Auto and star rows keep their
                // sizing; for example, 100 becomes 150.
                foreach (var rowDefinition in RowDefinitions)
                {
                    if (rowDefinition.Height.IsAbsolute)
                    {
                        rowDefinition.Height = rowDefinition.Height.Value * 1.5;
                    }
                }
            }
        }

        public static BindableProperty TitleProperty = BindableProperty.Create(
            propertyName: "Title",
            returnType: typeof(string),
            declaringType: typeof(HorizontalContentScroller),
            defaultValue: default(string),
            propertyChanged: TitlePropertyChanged);

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        static void TitlePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var page = (HorizontalContentScroller)bindable;
            var value = (string)newValue;
            page.titleLabel.Text = value;
            // Gives 16 on phones and 24 on tablets, and is reapplied on every title change.
            page.titleLabel.FontSize = 16 * (Device.Idiom == TargetIdiom.Tablet ? 1.5f : 1);

            // Items wrapped by an earlier Contents change still hold the old title, so each one is
            // restamped here. The cast relies on ItemsSource holding only ContentBucketItem
            // objects, as ContentsPropertyChanged builds it.
            if (page.contentsView.ItemsSource != null)
            {
                foreach (var item in page.contentsView.ItemsSource)
                {
                    var value2 = (ContentBucketItem)item;
                    value2.BucketName = value;
                }
            }
        }

        public static BindableProperty ContentsProperty = BindableProperty.Create(
            propertyName: "Contents",
            returnType: typeof(List<Content>),
            declaringType: typeof(HorizontalContentScroller),
            defaultValue: default(List<Content>),
            propertyChanged: ContentsPropertyChanged);

        public List<Content> Contents
        {
            get => (List<Content>)GetValue(ContentsProperty);
            set => SetValue(ContentsProperty, value);
        }

        static void ContentsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var page = (HorizontalContentScroller)bindable;
            var value = (List<Content>)newValue;
            if (page != null)
            {
                var items = new List<ContentBucketItem>();
                // Each entry takes whatever text the label holds at this moment, which is empty
                // until Title has been set.
                foreach (var content in value)
                {
                    items.Add(new ContentBucketItem()
                    {
                        BucketName = page.titleLabel.Text,
                        Content = content
                    });
                }
                // A new list replaces the previous items entirely rather than being merged into
                // them.
                page.contentsView.ItemsSource = items;
                // Visibility is only ever switched on here; an empty list leaves it as it was.
                if (items.Count > 0)
                    page.contentsView.IsVisible = true;
            }
        }

        public static BindableProperty CommunityChallengesProperty = BindableProperty.Create(
            propertyName: "CommunityChallenges",
            returnType: typeof(List<CommunityChallenge>),
            declaringType: typeof(HorizontalContentScroller),
            defaultValue: default(List<CommunityChallenge>),
            propertyChanged: CommunityChallengesPropertyChanged);

        public List<CommunityChallenge> CommunityChallenges
        {
            get => (List<CommunityChallenge>)GetValue(CommunityChallengesProperty);
            set => SetValue(CommunityChallengesProperty, value);
        }

        static void CommunityChallengesPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var page = (HorizontalContentScroller)bindable;
            var value = (List<CommunityChallenge>)newValue;
            if (page != null)
            {
                // Challenges are bound without wrapping, so the title never reaches them.
                page.challengesView.ItemsSource = value;
                if (value.Count > 0)
                    page.challengesView.IsVisible = true;
            }
        }
    }
}
