/*
 * Binds an end-of-workout page's controls to its binding context with ReactiveUI streams, so
 * visibility, texts, commands and child contexts follow view model changes. The constructor runs
 * InitializeComponent first, because every binding below targets named controls it creates. Two
 * click handlers pass the workout title text to view model commands.
 */
using velreza.Controls;
using velreza.Utils;
using velreza.ViewModels;
using ReactiveUI;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EndScreenFirst : TopBarPageBase
    {
        public EndScreenFirst()
        {
            InitializeComponent();

            // A count above zero shows the list; zero or less hides it, and the separator gets the
            // same rule further down.
            BindingContext
                .WhenAnyValue(x => x.ShowSuggestedWorkouts)
                .Select(x => x > 0)
                .BindTo(this, x => x.SuggestionsList.IsVisible);

            BindingContext
                .WhenAnyValue(x => x.SuggestionTitle)
                .BindTo(this, x => x.MoreFromAuthorLabel.Text);

            // Selecting the context itself passes the whole object along, so the list and the
            // workout title share the page's context.
            BindingContext
                .WhenAnyValue(x => x)
                .BindTo(this, x => x.SuggestionsList.BindingContext);

            BindingContext
                .WhenAnyValue(x => x.ShowSuggestedWorkouts)
                .Select(x => x > 0)
                .BindTo(this, x => x.Separator.IsVisible);

            BindingContext
                .WhenAnyValue(x => x)
                .BindTo(this, x => x.WorkoutTitle.BindingContext);

            BindingContext
                .WhenAnyValue(x => x.ShowTutorialBlockerCommand)
                .BindTo(this, x => x.TapToOpenScoreBtn.Command);

            // The score button is visible only while options are not blocked.
            BindingContext
                .WhenAnyValue(x => x.BlockEndscreenOptions)
                .Subscribe(x => TapToOpenScoreBtn.IsVisible = !x);

            BindingContext
                .WhenAnyValue(x => x.IsTutorialTrack)
                .Subscribe(x => {
                    // This only ever hides; a false value does not make the two layouts visible
                    // again.
                    if (x)
                    {
                        Capabilities.IsVisible = false;
                        BadgePointsLayout.IsVisible = false;
                    }
                });
        }

        /// <summary>
        /// The view model is taken from ConfirmUnFollowButton's context, and the call is skipped if
        /// that is not an EndScreenViewModel. Subscribe is needed because Execute returns an
        /// observable that does nothing until subscribed.
        /// </summary>
        private void OnUnFollowBtnClicked(object sender, EventArgs e)
        {
            (ConfirmUnFollowButton.BindingContext as EndScreenViewModel)?.UnfollowCommand.Execute(WorkoutTitle.Text).Subscribe();
        }

        private void OnLeaderBoardBtnClicked(object sender, EventArgs e)
        {
            (ConfirmUnFollowButton.BindingContext as EndScreenViewModel)?.InDepthLeaderboardCommand.Execute(WorkoutTitle.Text).Subscribe();
        }
    }
}
