/*
 * Builds the visual for one challenge in the hub's list as code rather than markup. Each card
 * takes its display values from the challenge item it is bound to, and takes its commands and row
 * height from the nearest ancestor whose binding context is a ChallengesHubViewModel. So one
 * page-level set of commands and one height serve every card.
 */
namespace velreza.Views {
    using velreza.Controls;
    using velreza.ViewModels;
    using Xamarin.Forms;

    public partial class ChallengesHub : velreza.Controls.BottomBarPage {
        
        private sealed partial class ChallengeCardTemplate {
            
            /// <summary>
            /// Returns a new card on each call, so no two list rows share a view instance.
            /// </summary>
            internal object LoadDataTemplate() {
                var card = new ChallengeCard();
                // OneTime reads the item's value when the card gets its binding context. A later
                // change to that property on the same item does not reach the card, but a new item
                // as context is read again.
                card.SetBinding(ChallengeCard.AlbumArtProperty, new Binding("AlbumArt", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.ChallengeIdProperty, new Binding("ChallengeId", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.ChallengedIsWinnerProperty, new Binding("ChallengedIsWinner", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.ChallengedProfilePictureProperty, new Binding("ChallengedProfilePicture", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.ChallengedScoreProperty, new Binding("ChallengedScore", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.ChallengedUsernameProperty, new Binding("ChallengedUsername", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.ChallengerProfilePictureProperty, new Binding("ChallengerProfilePicture", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.ChallengerScoreProperty, new Binding("ChallengerScore", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.ChallengerUsernameProperty, new Binding("ChallengerUsername", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.CompletedProperty, new Binding("Completed", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.CompletedDateProperty, new Binding("CompletedDate", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.ContentTypeProperty, new Binding("ContentType", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.DaysLeftProperty, new Binding("DaysLeft", BindingMode.OneTime));
                // The item does not supply this command. The card looks up its ancestors for a
                // ChallengesHubViewModel context and binds to the command there.
                card.SetBinding(ChallengeCard.DeclineCommandProperty, new Binding("DeclineCommand", BindingMode.OneTime,
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ChallengesHubViewModel))));
                // No mode is given, so this binding uses the bindable property's default mode. It
                // is not limited to the one-time read the other item values get.
                card.SetBinding(ChallengeCard.DifficultyProperty, new Binding("Difficulty"));
                // The row height comes from the page view model, so every card shares one height.
                card.SetBinding(VisualElement.HeightRequestProperty, new Binding("MatchRowHeight", BindingMode.OneTime,
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ChallengesHubViewModel))));
                card.SetBinding(ChallengeCard.IsNewProperty, new Binding("IsNew", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.LocationProperty, new Binding("Location", BindingMode.OneTime));
                // The card's view-match action is wired to the view model's AcceptCommand.
                card.SetBinding(ChallengeCard.ViewMatchCommandProperty, new Binding("AcceptCommand", BindingMode.OneTime,
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ChallengesHubViewModel))));
                card.SetBinding(ChallengeCard.ViewResultCommandProperty, new Binding("ViewResultCommand", BindingMode.OneTime,
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ChallengesHubViewModel))));
                card.SetBinding(ChallengeCard.WorkoutArtistProperty, new Binding("WorkoutArtist", BindingMode.OneTime));
                card.SetBinding(ChallengeCard.WorkoutTitleProperty, new Binding("WorkoutTitle", BindingMode.OneTime));
                return card;
            }
        }
    }
}
