/*
 * Each bindable property's changed callback casts the bindable to the card and copies the new
 * value straight into one named XAML element: a label's text, a button's command, or the search
 * grid's visibility. The CLR properties only wrap GetValue and SetValue, so setting one from code
 * or a binding runs the same callback. The constructor runs InitializeComponent first, which
 * creates the named elements that the callbacks and size handlers use. It then ties the number
 * labels' widths to their captions, sums the frame grid's row heights into one row, and enlarges
 * fonts on tablets.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)] // connects controller to xaml
    public partial class PersonaCard : Grid
    {
        /// <summary>
        /// The cast throws for a bindable that is not a PersonaCard, so the null check only catches
        /// a null argument. The empty default never passes through here, so the label keeps its
        /// XAML text until a different value is set.
        /// </summary>
        static void LongestWeeklyStreakPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.longestWeeklyStreak.Text = (string)newValue;
        }

        static void TopActivityPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.topActivity.Text = (string)newValue;
        }

        static void TotalPunchesEverPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.totalPunchesEver.Text = (string)newValue;
        }

        static void TopGenrePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.topGenre.Text = (string)newValue;
        }

        /// <summary>
        /// The value goes into the number label, not the caption label whose width it follows in
        /// the constructor.
        /// </summary>
        static void FollowersPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.followersNum.Text = (string)newValue;
        }

        static void FollowingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.followingNum.Text = (string)newValue;
        }

        /// <summary>
        /// A null new value clears the button's command, unlike controls that ignore null commands.
        /// </summary>
        static void ShowFollowersCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.showFollowersButton.Command = (ICommand)newValue;
        }

        static void ShowFollowingCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.showFollowingButton.Command = (ICommand)newValue;
        }

        static void SearchCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.searchButton.Command = (ICommand)newValue;
        }

        /// <summary>
        /// Searchable starts as true without this callback running, so the grid shows whatever the
        /// XAML gives it until Searchable is set to false, which hides the whole search grid;
        /// setting true again shows it.
        /// </summary>
        static void SearchablePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.searchGrid.IsVisible = (bool)newValue;
        }

        static void MatchWinsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.matchWins.Text = (string)newValue;
        }

        /// <summary>
        /// The property is named LeaderboardTopTens but writes to the element named topTens.
        /// </summary>
        static void LeaderboardTopTensPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.topTens.Text = (string)newValue;
        }

        public PersonaCard()
        {
            InitializeComponent();
            // Each number is kept as wide as its caption so the pair lines up. The handler reruns
            // whenever the caption resizes, for example after the tablet font change below.
            followersLabel.SizeChanged += (object sender, EventArgs args) =>
            {
                followersNum.WidthRequest = followersLabel.Width;
            };
            followingLabel.SizeChanged += (object sender, EventArgs args) =>
            {
                followingNum.WidthRequest = followingLabel.Width;
            };
            // Value is the number in each row's GridLength, so rows of 40 and 60 give frameRow a
            // height of 100. The sum is taken once, from the row definitions as the XAML set them.
            var height = 0.0;
            foreach (var def in frameGrid.RowDefinitions)
            {
                height += def.Height.Value;
            }
            frameRow.Height = height;


            // The idiom is read once, at construction. Each listed label's XAML font size is
            // multiplied by 1.5, so 14 becomes 21. The match wins and top tens labels are not in
            // the list and keep their size.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                longestWeeklyStreakTitle.FontSize *= 1.5;
                topActivityTitle.FontSize *= 1.5;
                longestWeeklyStreak.FontSize *= 1.5;
                topActivity.FontSize *= 1.5;
                totalPunchesEverTitle.FontSize *= 1.5;
                topGenreTitle.FontSize *= 1.5;
                totalPunchesEver.FontSize *= 1.5;
                topGenre.FontSize *= 1.5;
                followersLabel.FontSize *= 1.5;
                followingLabel.FontSize *= 1.5;
                followersNum.FontSize *= 1.5;
                followingNum.FontSize *= 1.5;
            }

        }

        /// <summary>
        /// The getter casts the stored object back. For this and the other string properties it
        /// returns the empty default until a value is set.
        /// </summary>
        public string LongestWeeklyStreak
        {
            set { SetValue(LongestWeeklyStreakProperty, value); }
            get { return (string)GetValue(LongestWeeklyStreakProperty); }
        }
        public string TopActivity
        {
            set { SetValue(TopActivityProperty, value); }
            get { return (string)GetValue(TopActivityProperty); }
        }
        public string TotalPunchesEver
        {
            set { SetValue(TotalPunchesEverProperty, value); }
            get { return (string)GetValue(TotalPunchesEverProperty); }
        }
        public string TopGenre
        {
            set { SetValue(TopGenreProperty, value); }
            get { return (string)GetValue(TopGenreProperty); }
        }
        public string Followers
        {
            set { SetValue(FollowersProperty, value); }
            get { return (string)GetValue(FollowersProperty); }
        }
        public string Following
        {
            set { SetValue(FollowingProperty, value); }
            get { return (string)GetValue(FollowingProperty); }
        }
        public ICommand ShowFollowersCommand
        {
            set { SetValue(ShowFollowersCommandProperty, value); }
            get { return (ICommand)GetValue(ShowFollowersCommandProperty); }
        }
        public ICommand ShowFollowingCommand
        {
            set { SetValue(ShowFollowingCommandProperty, value); }
            get { return (ICommand)GetValue(ShowFollowingCommandProperty); }
        }
        public ICommand SearchCommand
        {
            set { SetValue(SearchCommandProperty, value); }
            get { return (ICommand)GetValue(SearchCommandProperty); }
        }
        /// <summary>
        /// The getter unboxes the stored value, which is true unless Searchable has been set.
        /// </summary>
        public bool Searchable
        {
            set { SetValue(SearchableProperty, value); }
            get { return (bool)GetValue(SearchableProperty); }
        }
        public string MatchWins
        {
            set { SetValue(MatchWinsProperty, value); }
            get { return (string)GetValue(MatchWinsProperty); }
        }
        public string LeaderboardTopTens
        {
            set { SetValue(LeaderboardTopTensProperty, value); }
            get { return (string)GetValue(LeaderboardTopTensProperty); }
        }
    }
}
