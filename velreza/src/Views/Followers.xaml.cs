/*
 * Switches the page between a followers/following view and a search view, driven by the search
 * bar's focus and text. Focusing the search bar hides the list grids and shows the search grid.
 * Losing focus with empty text restores them, and the clear button does the same after emptying
 * the text. On tablets the constructor enlarges the layout by 1.5 once. OnAppearing refocuses the
 * search bar whenever the static FollowersViewModel.startSearched flag is set.
 */
using System;
using velreza.Controls;
using velreza.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Followers : BottomBarPage
    {
        public Followers()
        {
            InitializeComponent();
            searchBar.Focused += searchBarFocused;
            searchBar.Unfocused += searchBarUnfocused;

            if(Device.Idiom == TargetIdiom.Tablet)
            {
                // The GridUnitType is kept, so a 40-unit absolute row becomes 60 and a 2* star row
                // becomes 3*.
                baseGridRow1.Height = new GridLength(1.5*baseGridRow1.Height.Value, baseGridRow1.Height.GridUnitType);
                baseGridRow2.Height = new GridLength(1.5*baseGridRow2.Height.Value, baseGridRow2.Height.GridUnitType);
                baseGridRow3.Height = new GridLength(1.5*baseGridRow3.Height.Value, baseGridRow3.Height.GridUnitType);

                searchBar.FontSize = searchBar.FontSize * 1.5;
                // The int cast truncates, so a row height of 45 becomes 67.
                followersList.RowHeight = (int)(followersList.RowHeight*1.5);
                followingList.RowHeight = (int)(followingList.RowHeight*1.5);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if(FollowersViewModel.startSearched)
                searchBar.Focus();
        }

        private void XbuttonClicked(object sender, EventArgs e)
        {
            searchBar.Text = string.Empty;
            listHeaderGrid.IsVisible = true;
            followerFollowingGrid.IsVisible = true;
            searchGrid.IsVisible = false;
            helpText.Text = "Use the search bar above to find and\nconnect with fighters by searching\nfor usernames.";
        }

        private void SearchBarTextChanged(object sender, TextChangedEventArgs e)
        {
            xImage.IsVisible = !string.IsNullOrEmpty(e.NewTextValue);
            xButton.IsEnabled = !string.IsNullOrEmpty(e.NewTextValue);
            searchResults.IsVisible = !string.IsNullOrEmpty(e.NewTextValue);
        }
        private void searchBarFocused(object sender, FocusEventArgs e)
        {
            listHeaderGrid.IsVisible = false;
            followerFollowingGrid.IsVisible = false;
            searchGrid.IsVisible = true;
            // This uses the same non-empty rule as SearchBarTextChanged, so focusing with leftover
            // text shows the results at once.
            searchResults.IsVisible = !string.IsNullOrEmpty(((CustomEntry)sender).Text);
        }
        private void searchBarUnfocused(object sender, FocusEventArgs e)
        {
            // If text remains, the search view stays visible after focus is lost.
            if(string.IsNullOrEmpty(((CustomEntry)sender).Text))
            {
                listHeaderGrid.IsVisible = true;
                followerFollowingGrid.IsVisible = true;
                searchGrid.IsVisible = false;
            }
        }
    }
}
