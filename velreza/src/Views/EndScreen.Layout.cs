/*
 * Builds the end screen's whole view tree in code. The constructor calls CreateLayout once and
 * places its result in a ScrollView as the page content. CreateLayout builds each section (force
 * chart, score, action buttons, match tabs, leaderboard, suggestions) and then stacks them in a
 * fixed top-to-bottom order. Every text, visibility flag, colour and command comes from a binding
 * whose path names an EndScreenViewModel member, so the page holds no values of its own. Bind,
 * CreateActionButton and CreateTab are shared helpers, and PositiveToBoolConverter turns a count
 * into a visibility flag.
 */
using System;
using System.Globalization;
using velreza.Controls;
using velreza.ViewModels;
using Galnovik.XamarinForms.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EndScreen : TopBarPageBase
    {
        /// <summary>
        /// The binding path "." targets the binding source object itself rather than one of its
        /// properties. It is used for BindingContext bindings and in item templates, where each
        /// item (a command or a text) is itself the value to show.
        /// </summary>
        private const string Self = ".";

        public EndScreen()
        {
            // The tree is built once, here. Wrapping it in a ScrollView lets the stacked sections
            // scroll when they are taller than the screen.
            TopBarPageContent = new ScrollView { Content = CreateLayout() };
        }

        /// <summary>
        /// Sets one binding and returns the same target, so an element can be created, bound and
        /// added in a single expression. Calling it again on the returned object adds further
        /// bindings. With a null converter the source value is passed through unchanged.
        /// </summary>
        private static T Bind<T>(T target, BindableProperty property, string path, IValueConverter converter = null)
            where T : BindableObject
        {
            target.SetBinding(property, path, converter: converter);
            return target;
        }

        /// <summary>
        /// Creates every section first, then fills the score section and finally the root
        /// StackLayout. The order of the Add calls at the end is the on-screen order.
        /// </summary>
        private View CreateLayout()
        {
            // Force and velocity chart
            var forceChart = Bind(new StackLayout(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.DashForce));
            forceChart.Children.Add(Bind(new Label(), Label.TextProperty, nameof(EndScreenViewModel.AverageVelocity)));
            forceChart.Children.Add(Bind(new Label(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.DashForce)));
            forceChart.Children.Add(Bind(new Label(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.DashForce)));

            // Score
            var scoreSection = Bind(new StackLayout(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.IsBuildAndRestore), new BoolInverseConverter());
            // These three are created here but are only added to scoreSection near the end of the
            // method.
            var scoreLabel = Bind(new Label(), Label.TextProperty, nameof(EndScreenViewModel.Score));
            var goodHitsButton = Bind(new Button(), Button.CommandProperty, nameof(EndScreenViewModel.GoodHitsFractionPercentCommand));

            // Personal best
            var personalBestBadge = Bind(new Frame(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.PersonalBest));
            personalBestBadge.Content = Bind(new Label(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.IsBuildAndRestore));

            // Action buttons
            var proceedButton = CreateActionButton(
                nameof(EndScreenViewModel.ProceedCommand),
                iconPath: nameof(EndScreenViewModel.ProceedIcon),
                textPath: nameof(EndScreenViewModel.ProceedText));
            // The return value is ignored because Bind changes proceedButton in place. Its height
            // follows ProceedHeight while the other action buttons keep their natural height.
            Bind(proceedButton, HeightRequestProperty, nameof(EndScreenViewModel.ProceedHeight));
            var shareToSocialButton = CreateActionButton(
                nameof(EndScreenViewModel.ShareToSocialCommand),
                visiblePath: nameof(EndScreenViewModel.ShowShareToSocialButton));
            var playAgainButton = CreateActionButton(
                nameof(EndScreenViewModel.PlayAgainCommand),
                visiblePath: nameof(EndScreenViewModel.ShowPlayAgainButton));
            var createMatchButton = CreateActionButton(
                nameof(EndScreenViewModel.CreateMatchCommand),
                visiblePath: nameof(EndScreenViewModel.ShowCreateMatchButton));

            // Results and match tabs
            var resultsSpacer = Bind(new BoxView(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ResultsSpacer));
            Bind(resultsSpacer, BindingContextProperty, Self);

            // Two equal star columns, one for each tab. The tabs are placed by the explicit column
            // index given to Children.Add, in row 0.
            var matchTabs = new Grid();
            matchTabs.ColumnDefinitions.Add(new ColumnDefinition());
            matchTabs.ColumnDefinitions.Add(new ColumnDefinition());
            Bind(matchTabs, VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.HasMatchTab));
            Bind(matchTabs, BindingContextProperty, Self);

            // Both tabs share SwitchMatchCommand, so tapping either one sends the same toggle.
            // Only the bound background colours show which tab is current.
            var resultsTab = CreateTab(nameof(EndScreenViewModel.SwitchMatchCommand), nameof(EndScreenViewModel.ResultsTabColor));
            var matchTab = CreateTab(nameof(EndScreenViewModel.SwitchMatchCommand), nameof(EndScreenViewModel.MatchTabColor));
            matchTabs.Children.Add(resultsTab, 0, 0);
            matchTabs.Children.Add(matchTab, 1, 0);

            // Leaderboard
            var leaderboardSection = Bind(new StackLayout(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ShowLeaderboard));
            Bind(leaderboardSection, BindingContextProperty, Self);

            // The labels are added before the buttons, and both go into the grid's single cell.
            // The later-added transparent buttons therefore sit over the labels and receive the
            // taps while the label text stays visible.
            var leaderboardTabs = new Grid();
            var leaderboardTabButtons = new StackLayout { Orientation = StackOrientation.Horizontal };
            // Each item in LeaderboardTabCommands becomes one button whose Command is the item
            // itself, bound through ".".
            Bind(leaderboardTabButtons, BindableLayout.ItemsSourceProperty, nameof(EndScreenViewModel.LeaderboardTabCommands));
            BindableLayout.SetItemTemplate(leaderboardTabButtons, new DataTemplate(() =>
                Bind(new Button { BackgroundColor = Color.Transparent }, Button.CommandProperty, Self)));
            var leaderboardTabLabels = new StackLayout { Orientation = StackOrientation.Horizontal };
            Bind(leaderboardTabLabels, BindableLayout.ItemsSourceProperty, nameof(EndScreenViewModel.LeaderboardTabText));
            BindableLayout.SetItemTemplate(leaderboardTabLabels, new DataTemplate(() =>
                Bind(new Label(), Label.TextProperty, Self)));
            Bind(leaderboardTabs, BindingContextProperty, Self);
            leaderboardTabs.Children.Add(leaderboardTabLabels);
            leaderboardTabs.Children.Add(leaderboardTabButtons);

            var tabIndicatorRow = Bind(new Grid(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ShowLeaderboard));
            tabIndicatorRow.ColumnDefinitions.Add(new ColumnDefinition());
            tabIndicatorRow.ColumnDefinitions.Add(new ColumnDefinition());
            Bind(tabIndicatorRow, BindingContextProperty, Self);
            // The thin bar's Grid.Column follows ShowTab, so a change to that value moves the
            // indicator between the two columns of tabIndicatorRow.
            var tabIndicator = Bind(new BoxView { HeightRequest = 2 }, Grid.ColumnProperty, nameof(EndScreenViewModel.ShowTab));
            Bind(tabIndicator, BindingContextProperty, Self);
            tabIndicatorRow.Children.Add(tabIndicator);

            var userRow = Bind(new StackLayout { Orientation = StackOrientation.Horizontal }, VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ShowLeaderboard));
            Bind(userRow, BindingContextProperty, Self);
            userRow.Children.Add(Bind(new Label(), Label.TextProperty, nameof(EndScreenViewModel.UserDisplayName)));
            var followButton = Bind(new Button(), Button.CommandProperty, nameof(EndScreenViewModel.FollowCommand));
            // FollowCommand receives the display name string as its parameter, not a user object.
            Bind(followButton, Button.CommandParameterProperty, nameof(EndScreenViewModel.UserDisplayName));
            userRow.Children.Add(followButton);

            var leaderboardList = Bind(new StackLayout(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ShowLeaderboard));
            Bind(leaderboardList, BindingContextProperty, Self);
            var leaderboardUsers = Bind(new CollectionView(), ItemsView.ItemsSourceProperty, nameof(EndScreenViewModel.DisplayLeaderboard));
            Bind(leaderboardUsers, BindingContextProperty, Self);
            leaderboardList.Children.Add(leaderboardUsers);
            leaderboardList.Children.Add(Bind(new Button(), Button.CommandProperty, nameof(EndScreenViewModel.PublicProfileCommand)));
            leaderboardList.Children.Add(Bind(new Button(), Button.CommandProperty, nameof(EndScreenViewModel.UnfollowCommand)));

            var inDepthLeaderboardButton = Bind(new Button(), Button.CommandProperty, nameof(EndScreenViewModel.InDepthLeaderboardCommand));
            Bind(inDepthLeaderboardButton, VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ShowInDepthLeaderboard));
            Bind(inDepthLeaderboardButton, BindingContextProperty, Self);
            leaderboardList.Children.Add(inDepthLeaderboardButton);
            // leaderboardUsers sits inside leaderboardList, which is gated by ShowLeaderboard. The
            // list is therefore shown only when ShowLeaderboard and ShouldShowLeaderboard are both
            // true.
            Bind(leaderboardUsers, VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ShouldShowLeaderboard));

            leaderboardSection.Children.Add(leaderboardTabs);
            leaderboardSection.Children.Add(tabIndicatorRow);
            leaderboardSection.Children.Add(userRow);
            leaderboardSection.Children.Add(leaderboardList);

            // Suggested workouts
            var hasSuggestions = new PositiveToBoolConverter();
            // One converter instance serves the section, the list and the footer. It holds no
            // state, so the three bindings give the same result for the same ShowSuggestedWorkouts
            // value.
            var suggestionsSection = Bind(new StackLayout(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ShowSuggestedWorkouts), hasSuggestions);
            Bind(suggestionsSection, BindingContextProperty, Self);
            var suggestionTitle = Bind(new Label(), Label.TextProperty, nameof(EndScreenViewModel.SuggestionTitle));
            Bind(suggestionTitle, BindingContextProperty, Self);
            var suggestionsList = Bind(new StackLayout(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ShowSuggestedWorkouts), hasSuggestions);
            Bind(suggestionsList, BindingContextProperty, Self);
            // Each suggestion's button plays its track: the command receives the suggested content.
            foreach (var suggestion in new[] { nameof(EndScreenViewModel.SuggestedContent1), nameof(EndScreenViewModel.SuggestedContent2) })
            {
                // Builds a nested path such as "SuggestedContent1.Name", so the button text is the
                // Name of that suggested content object.
                var suggestionButton = Bind(new Button(), Button.TextProperty, suggestion + "." + nameof(Galnovik.Services.Content.Content.Name));
                Bind(suggestionButton, Button.CommandParameterProperty, suggestion);
                suggestionsList.Children.Add(Bind(suggestionButton, Button.CommandProperty, nameof(EndScreenViewModel.PlaySuggetedContentCommand)));
            }
            var suggestionsFooter = Bind(new BoxView(), VisualElement.IsVisibleProperty, nameof(EndScreenViewModel.ShowSuggestedWorkouts), hasSuggestions);
            Bind(suggestionsFooter, BindingContextProperty, Self);
            suggestionsSection.Children.Add(suggestionTitle);
            suggestionsSection.Children.Add(suggestionsList);
            suggestionsSection.Children.Add(suggestionsFooter);

            scoreSection.Children.Add(scoreLabel);
            scoreSection.Children.Add(goodHitsButton);
            scoreSection.Children.Add(personalBestBadge);

            var layout = new StackLayout();
            layout.Children.Add(forceChart);
            layout.Children.Add(scoreSection);
            layout.Children.Add(proceedButton);
            layout.Children.Add(shareToSocialButton);
            layout.Children.Add(playAgainButton);
            layout.Children.Add(createMatchButton);
            layout.Children.Add(resultsSpacer);
            layout.Children.Add(matchTabs);
            layout.Children.Add(leaderboardSection);
            layout.Children.Add(suggestionsSection);
            return layout;
        }

        /// <summary>
        /// Makes a tappable Frame that acts as a button, with a TapGestureRecognizer bound to
        /// commandPath. Each optional path is bound only when it is given: with a null visiblePath
        /// the frame stays visible, with a null iconPath no Image is added, and with a null
        /// textPath the label is still added but has no text binding. The border and the text
        /// colour both follow ButtonColor.
        /// </summary>
        private static View CreateActionButton(string commandPath, string visiblePath = null, string iconPath = null, string textPath = null)
        {
            var frame = new Frame();
            if (visiblePath != null)
            {
                Bind(frame, VisualElement.IsVisibleProperty, visiblePath);
            }
            Bind(frame, Frame.BorderColorProperty, nameof(EndScreenViewModel.ButtonColor));
            Bind(frame, BindingContextProperty, Self);

            var content = new StackLayout { Orientation = StackOrientation.Horizontal };
            if (iconPath != null)
            {
                content.Children.Add(Bind(new Image(), Image.SourceProperty, iconPath));
            }
            var label = new Label();
            if (textPath != null)
            {
                Bind(label, Label.TextProperty, textPath);
            }
            Bind(label, Label.TextColorProperty, nameof(EndScreenViewModel.ButtonColor));
            content.Children.Add(label);
            Bind(content, BindingContextProperty, Self);

            frame.GestureRecognizers.Add(Bind(new TapGestureRecognizer(), TapGestureRecognizer.CommandProperty, commandPath));
            frame.Content = content;
            return frame;
        }

        /// <summary>
        /// A tab is a coloured BoxView: its background follows colorPath, and a tap runs the
        /// command at commandPath.
        /// </summary>
        private static View CreateTab(string commandPath, string colorPath)
        {
            var tab = Bind(new BoxView(), VisualElement.BackgroundColorProperty, colorPath);
            Bind(tab, BindingContextProperty, Self);
            tab.GestureRecognizers.Add(Bind(new TapGestureRecognizer(), TapGestureRecognizer.CommandProperty, commandPath));
            return tab;
        }

        private sealed class PositiveToBoolConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Only a boxed int above zero gives true. For example 2 gives true, while 0, -1,
                // null or a value of another type such as long give false.
                return value is int count && count > 0;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Maps true to 1 and anything else, including null, to 0.
                return (value is bool visible && visible) ? 1 : 0;
            }
        }
    }
}
