/*
 * Lays out the difficulty-select page on construction: it sets the selected-song list's item
 * template and keeps a spacer sized to the bottom pill layout. On tablets only, it then centres
 * the text scroll, first by selected-song count and then by the view model's MultiStack value.
 */
using velreza.Controls;
using velreza.Infrastructure;
using velreza.ViewModels;
using ReactiveUI;
using Serilog;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DifficultySelect : TopBarPageBase
    {
        public DifficultySelect()
        {
            InitializeComponent();
            // The template is given this page as its parent value.
            selectedSongsList.ItemTemplate = new DataTemplate(new SelectedSongTemplate { parentValues = new object[] { this } }.LoadDataTemplate);
            // Recomputed on every size change, so the spacer stays 12 units taller than the pill
            // layout's bottom height.
            bottomPillLayout.SizeChanged += (object sender, EventArgs e) => bottomPillSpacer.HeightRequest = bottomPillLayout.BottomLayoutHeight + 12.0;
            
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                var numSongs = ContentSelection.SelectedSongs.Count();
                // More than one song expands the scroll; zero or one centres it at a fixed 573
                // width.
                if (numSongs > 1)
                {
                    textScroll.HorizontalOptions = LayoutOptions.CenterAndExpand;
                }
                else
                {
                    textScroll.HorizontalOptions = LayoutOptions.Center;
                    textScroll.WidthRequest = 573.0;
                }

                // With no DifficultySelectViewModel bound yet, only the song-count layout applies.
                var viewModel = BindingContext as DifficultySelectViewModel;
                if (viewModel != null)
                {
                    // WhenAnyValue emits the current value on subscribe, so MultiStack immediately
                    // overrides the song-count choice.
                    viewModel.WhenAnyValue(x => x.MultiStack).Subscribe(x => 
                    {
                        if (x)
                        {
                            textScroll.HorizontalOptions = LayoutOptions.CenterAndExpand;
                        }
                        else
                        {
                            textScroll.HorizontalOptions = LayoutOptions.Center;
                            textScroll.WidthRequest = 573.0;
                        }
                    });
                }
            }
        }
    }
}
