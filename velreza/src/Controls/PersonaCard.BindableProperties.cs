/*
 * Registers bindable properties on a Grid-based card so XAML or code can bind user statistics,
 * follower counts, commands and a search toggle to it. Each property is created with PersonaCard
 * as owner, one-way default binding, no validation callback, and a changed callback that runs
 * whenever its value changes.
 */
using Serilog;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    public partial class PersonaCard : Grid
    {
        /// <summary>
        /// The property name is passed as a string literal, so it must match the property wrapper's
        /// name exactly or bindings by name will not resolve. Statistics are typed as string, so
        /// callers must format numbers before binding them.
        /// </summary>
        public static BindableProperty LongestWeeklyStreakProperty =
            BindableProperty.Create("LongestWeeklyStreak", typeof(string), typeof(PersonaCard), string.Empty, BindingMode.OneWay, null, LongestWeeklyStreakPropertyChanged);
        public static BindableProperty TopActivityProperty =
            BindableProperty.Create("TopActivity", typeof(string), typeof(PersonaCard), string.Empty, BindingMode.OneWay, null, TopActivityPropertyChanged);
        public static BindableProperty TotalPunchesEverProperty =
            BindableProperty.Create("TotalPunchesEver", typeof(string), typeof(PersonaCard), string.Empty, BindingMode.OneWay, null, TotalPunchesEverPropertyChanged);
        public static BindableProperty TopGenreProperty =
            BindableProperty.Create("TopGenre", typeof(string), typeof(PersonaCard), string.Empty, BindingMode.OneWay, null, TopGenrePropertyChanged);
        public static BindableProperty FollowersProperty =
            BindableProperty.Create("Followers", typeof(string), typeof(PersonaCard), string.Empty, BindingMode.OneWay, null, FollowersPropertyChanged);
        public static BindableProperty FollowingProperty =
            BindableProperty.Create("Following", typeof(string), typeof(PersonaCard), string.Empty, BindingMode.OneWay, null, FollowingPropertyChanged);
        /// <summary>
        /// Command properties default to null, so the card holds no command until one is bound.
        /// </summary>
        public static BindableProperty ShowFollowersCommandProperty =
            BindableProperty.Create("ShowFollowersCommand", typeof(ICommand), typeof(PersonaCard), null, BindingMode.OneWay, null, ShowFollowersCommandPropertyChanged);
        public static BindableProperty ShowFollowingCommandProperty =
            BindableProperty.Create("ShowFollowingCommand", typeof(ICommand), typeof(PersonaCard), null, BindingMode.OneWay, null, ShowFollowingCommandPropertyChanged);
        public static BindableProperty SearchCommandProperty =
            BindableProperty.Create("SearchCommand", typeof(ICommand), typeof(PersonaCard), null, BindingMode.OneWay, null, SearchCommandPropertyChanged);
        /// <summary>
        /// Searchable is the only boolean here and defaults to true rather than an empty or null
        /// value.
        /// </summary>
        public static BindableProperty SearchableProperty =
            BindableProperty.Create("Searchable", typeof(bool), typeof(PersonaCard), true, BindingMode.OneWay, null, SearchablePropertyChanged);
        public static BindableProperty MatchWinsProperty =
            BindableProperty.Create("MatchWins", typeof(string), typeof(PersonaCard), string.Empty, BindingMode.OneWay, null, MatchWinsPropertyChanged);
        /// <summary>
        /// Like the other statistics, this is a string property that defaults to empty and binds
        /// one way unless a binding overrides the mode.
        /// </summary>
        public static BindableProperty LeaderboardTopTensProperty =
            BindableProperty.Create("LeaderboardTopTens", typeof(string), typeof(PersonaCard), string.Empty, BindingMode.OneWay, null, LeaderboardTopTensPropertyChanged);
    }
}
