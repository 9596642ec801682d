/*
 * Builds a wrapping grid of challenge tiles from a bound challenge collection, and rebuilds every
 * child whenever ItemsSource changes. Each tile is sized as a square from the page width and
 * device idiom. It receives the challenge as its command parameter and the grid's current
 * TappedCommand. Changing TappedCommand later pushes the new command into the existing tiles, so
 * the two properties can be set in either order.
 */
using Galnovik.Services.User;
using velreza.Infrastructure;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommunityChallengeHistoryGrid : FlexLayout
    {
        public CommunityChallengeHistoryGrid()
        {
            InitializeComponent();
        }

        public static BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable<CommunityChallenge>), typeof(CommunityChallengeHistoryGrid), default(IEnumerable<CommunityChallenge>), propertyChanged: ItemsSourcePropertyChanged);
        public IEnumerable<CommunityChallenge> ItemsSource
        {
            get => (IEnumerable<CommunityChallenge>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Tiles are cleared before the null check, so a null source leaves the grid empty instead
        /// of showing stale tiles.
        /// </summary>
        private static void ItemsSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is CommunityChallengeHistoryGrid view)
            {
                view.Children.Clear();

                if (newValue == null)
                {
                    return;
                }

                // Tablets fit four tiles per row and other idioms two and a half, and 8 is
                // subtracted for each gap. For example, a 400-wide page on a phone gives 400 / 2.5
                // = 160, minus 8 × 1.5 = 12, for a width of 148.
                double itemsInRow = Device.Idiom == TargetIdiom.Tablet ? 4 : 2.5;
                double width = (TopBarViewModelBase.PageWidth / itemsInRow) - (8 * (itemsInRow - 1));

                foreach (CommunityChallenge challenge in (IEnumerable<CommunityChallenge>)newValue)
                {
                    // Height equals width, so each tile is square. The challenge itself is the
                    // command parameter, so the tap command receives the tapped challenge. Image
                    // uses ImageSrc directly when it is already an ImageSource, and otherwise its
                    // string form.
                    view.Children.Add(new CommunityChallengeTile
                    {
                        ChallengeType = challenge.ChallengeType,
                        Command = view.TappedCommand,
                        CommandParameter = challenge,
                        EndAt = challenge.EndAt,
                        Image = challenge.ImageSrc as ImageSource ?? challenge.ImageSrc as string,
                        Results = challenge.Results,
                        WidthRequest = width,
                        HeightRequest = width,
                        Margin = 8
                    });
                }
            }
        }

        public static BindableProperty TappedCommandProperty = BindableProperty.Create(nameof(TappedCommand), typeof(ICommand), typeof(CommunityChallengeHistoryGrid), default(ICommand), propertyChanged: TappedCommandPropertyChanged);
        public ICommand TappedCommand
        {
            get => (ICommand)GetValue(TappedCommandProperty);
            set => SetValue(TappedCommandProperty, value);
        }

        /// <summary>
        /// Every child is cast to CommunityChallengeTile, which holds because
        /// ItemsSourcePropertyChanged is the only code here that adds children.
        /// </summary>
        private static void TappedCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is CommunityChallengeHistoryGrid view)
            {
                foreach (View child in view.Children)
                {
                    ((CommunityChallengeTile)child).Command = (ICommand)newValue;
                }
            }
        }
    }
}
