/*
 * Builds the leaderboard page from its compiled XAML and, on tablets only, enlarges it by scaling
 * the first row, the four columns and the title and header fonts by 1.5, then centering the grid
 * at a fixed width.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InDepthLeaderboard
    {
        public InDepthLeaderboard()
        {
            // This must run first, because it creates the named elements that the tablet branch
            // changes.
            InitializeComponent();
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // The length is rebuilt with its own unit type, so star rows stay proportional: 2*
                // becomes 3*, and an absolute 40 becomes 60.
                baseGridRow1.Height = new GridLength(1.5 * baseGridRow1.Height.Value, baseGridRow1.Height.GridUnitType);
                leaderboardGrid.HorizontalOptions = LayoutOptions.Center;
                leaderboardGrid.Margin = new Thickness(0);
                leaderboardGrid.WidthRequest = 573;
                leaderboardTitle.FontSize *= 1.5;
                rankColumn.Width = new GridLength(1.5 * rankColumn.Width.Value, rankColumn.Width.GridUnitType);
                imageColumn.Width = new GridLength(1.5 * imageColumn.Width.Value, imageColumn.Width.GridUnitType);
                nameColumn.Width = new GridLength(1.5 * nameColumn.Width.Value, nameColumn.Width.GridUnitType);
                scoreColumn.Width = new GridLength(1.5 * scoreColumn.Width.Value, scoreColumn.Width.GridUnitType);
                rankColumnHeader.FontSize *= 1.5;
                fighterColumnHeader.FontSize *= 1.5;
                scoreColumnHeader.FontSize *= 1.5;
            }
        }
    }
}
