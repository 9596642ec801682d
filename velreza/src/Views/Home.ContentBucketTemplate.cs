/*
 * Builds the list-cell template for the Home page, showing one ContentBucket as a horizontal
 * scroller whose title, challenges, contents and height come from that bucket.
 */
using Galnovik.Api.Models;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using velreza.ViewModels;
using Galnovik.Services.User;
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using System.Reactive;
using MaterialFrame = Sharpnado.MaterialFrame.MaterialFrame;

namespace velreza.Views
{
    public partial class Home : BottomBarPage
    {
        private static DataTemplate CreateContentBucketTemplate()
        {
            // The factory runs for each cell created, so each cell gets its own scroller.
            return new DataTemplate(() =>
            {
                var scroller = new HorizontalContentScroller
                {
                    Margin = new Thickness(0, 0, 0, 10)
                };
                // OneTime bindings read each bucket property once when the binding context is set,
                // so later changes to the bucket do not reach the scroller.
                scroller.SetBinding(HorizontalContentScroller.TitleProperty, nameof(ContentBucket.Name), BindingMode.OneTime);
                scroller.SetBinding(HorizontalContentScroller.CommunityChallengesProperty, nameof(ContentBucket.CommunityChallenges), BindingMode.OneTime);
                scroller.SetBinding(HorizontalContentScroller.ContentsProperty, nameof(ContentBucket.Contents), BindingMode.OneTime);
                // HeightRequest comes from the bucket itself, so different buckets can yield rows
                // of different heights.
                scroller.SetBinding(VisualElement.HeightRequestProperty, nameof(ContentBucket.HeightRequest), BindingMode.OneTime);
                return new ViewCell { View = scroller };
            });
        }
    }
}
