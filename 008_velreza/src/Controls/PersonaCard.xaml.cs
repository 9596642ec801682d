using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)] // connects controller to xaml
    [Xamarin.Forms.Xaml.XamlFilePath("Controls/PersonaCard.xaml")]
    public partial class PersonaCard : Grid
    {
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

        static void LeaderboardTopTensPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var card = (PersonaCard)bindable;
            if (card != null) card.topTens.Text = (string)newValue;
        }

        public PersonaCard()
        {
            InitializeComponent();
            followersLabel.SizeChanged += (object sender, EventArgs args) =>
            {
                followersNum.WidthRequest = followersLabel.Width;
            };
            followingLabel.SizeChanged += (object sender, EventArgs args) =>
            {
                followingNum.WidthRequest = followingLabel.Width;
            };
            var height = 0.0;
            foreach (var def in frameGrid.RowDefinitions)
            {
                height += def.Height.Value;
            }
            frameRow.Height = height;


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

        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private RowDefinition frameRow;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label followersLabel;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label followingLabel;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label followersNum;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label followingNum;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Xamarin.Forms.Button showFollowersButton;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Xamarin.Forms.Button showFollowingButton;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Xamarin.Forms.Grid searchGrid;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Xamarin.Forms.Button searchButton;

        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Xamarin.Forms.Grid frameGrid;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label longestWeeklyStreakTitle;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label topActivityTitle;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label longestWeeklyStreak;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label topActivity;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label totalPunchesEverTitle;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label topGenreTitle;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label totalPunchesEver;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label topGenre;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label matchWins;
        [System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Label topTens;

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
