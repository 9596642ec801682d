/*
 * Builds the data template for community challenge items: each item becomes a tile whose display
 * fields bind once, and whose tap runs the hub view model's command with the item as its
 * parameter.
 */
using velreza.Controls;
using velreza.ViewModels;
using Xamarin.Forms;

namespace velreza.Views
{
    public partial class ChallengesHub
    {
        private static DataTemplate CreateCommunityChallengeTemplate()
        {
            return new DataTemplate(() =>
            {
                var tile = new CommunityChallengeTile();

                tile.SetBinding(CommunityChallengeTile.ChallengeTypeProperty,
                    new Binding("ChallengeType", BindingMode.OneTime));

                // The command comes from the nearest ancestor whose binding context is a
                // ChallengesHubViewModel, not from the item's own context.
                tile.SetBinding(CommunityChallengeTile.CommandProperty,
                    new Binding("ViewCommunityChallengeCommand", BindingMode.OneTime,
                        source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ChallengesHubViewModel))));

                // "." passes the whole bound item as the parameter, in default mode rather than
                // one-time.
                tile.SetBinding(CommunityChallengeTile.CommandParameterProperty, new Binding("."));

                tile.SetBinding(CommunityChallengeTile.EndAtProperty,
                    new Binding("EndAt", BindingMode.OneTime));

                tile.SetBinding(CommunityChallengeTile.ImageProperty,
                    new Binding("ImageSrc", BindingMode.OneTime));

                tile.SetBinding(CommunityChallengeTile.ResultsProperty,
                    new Binding("Results", BindingMode.OneTime));

                tile.WidthRequest = 160d;

                return tile;
            });
        }
    }
}
