/*
 * Builds the match-creation page: after loading its markup it lets the following list grow to its
 * laid-out height, and on tablets enlarges one grid row, list rows, fonts and several sizes by
 * half.
 */
using Galnovik.Services.Gameplay;
using velreza.Controls;
using velreza.Infrastructure;
using velreza.ViewModels;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateMatch : TopBarPageBase
    {
        public CreateMatch()
        {
            InitializeComponent();
            followingList.PropertyChanged += (sender, args) =>
            {
                var list = (ListView)sender;
                if (args.PropertyName == "Height" && list.Height != 0)
                {
                    // Setting HeightRequest can raise another Height change; the flag swallows
                    // that one event so the list grows once (e.g. 200 becomes 210) instead of
                    // looping.
                    if (adjustingHeight)
                    {
                        adjustingHeight = false;
                        return;
                    }
                    adjustingHeight = true;
                    list.HeightRequest = list.Height + 10;
                }
                
            };
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // Keeps the row's unit type and scales only its value.
                baseGridRow1.Height = new GridLength(1.5 * baseGridRow1.Height.Value, baseGridRow1.Height.GridUnitType);
                // The int cast truncates, e.g. 45 becomes 67.
                followingList.RowHeight = (int)(followingList.RowHeight * 1.5);
                scoreLabel.FontSize *= 1.5;
                scoreCaptionLabel.FontSize *= 1.5;
                scoreCaptionLabel.WidthRequest *= 1.5;
                scoreStack.HeightRequest *= 1.5;
                explainer1.FontSize *= 1.5;
                explainer2.FontSize *= 1.5;
                explainer3.FontSize *= 1.5;
                explainer4.FontSize *= 1.5;
                selectText.FontSize *= 1.5;
                // Margin is replaced outright, not scaled.
                selectText.Margin = new Thickness(0, 40, 0, 195);
            }
        }
        /// <summary>
        /// True from a self-issued HeightRequest until the next Height event arrives.
        /// </summary>
        private bool adjustingHeight = false;
    }
}
