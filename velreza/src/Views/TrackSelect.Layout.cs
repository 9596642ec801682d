/*
 * Builds the track selection page in code, overlaying a chip filter on a song list inside a
 * view-model-bound bottom pill layout.
 */
using System.Reactive;

using velreza.ViewModels;
using velreza.Controls;
using Galnovik.Services.Content;

using Sharpnado.MaterialFrame;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;

namespace velreza.Views
{
    public partial class TrackSelect : TopBarPageBase
    {
        private AbsoluteLayout mainLayout;
        private BottomPillLayout bottomPillLayout;
        private ContentView trackListFooter;
        private ChipFilter chipFilter;

        /// <summary>
        /// The list header copies the chip filter's height, so the first rows begin below the
        /// filter drawn over them in the shared grid cell.
        /// </summary>
        private void InitializeComponent()
        {
            mainLayout = new AbsoluteLayout ();
            bottomPillLayout = new BottomPillLayout ();
            trackListFooter = new ContentView { Opacity = 0 };
            chipFilter = new ChipFilter ();

            Title = "Track Select";
            this.SetValue(Prism.Mvvm.ViewModelLocator.AutowireViewModelProperty, true);
            BackgroundColor = (Color)App.Current.Resources["BackgroundDarkPrimary"];
            SetValue(NavigationPage.HasNavigationBarProperty, false);
            AbsoluteLayout.SetLayoutBounds (bottomPillLayout, new Rectangle (0.5, 0.5, 1, 1));
            AbsoluteLayout.SetLayoutFlags (bottomPillLayout, AbsoluteLayoutFlags.All);

            var listHeader = new ContentView ();
            listHeader.SetBinding (VisualElement.HeightRequestProperty, new Binding ("Height", BindingMode.OneWay, source: chipFilter));

            var songsList = new CollectionView
            {
                BackgroundColor = Color.Transparent,
                SelectionMode = SelectionMode.None,
                Header = listHeader,
                ItemTemplate = new DataTemplate (() => {
                    var grid = new Grid {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength (72, GridUnitType.Absolute) },
                            new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) },
                        },
                        Padding = new Thickness(20,8,20,8),
                        ColumnSpacing = 17,
                    };

                    var img = new Image { HeightRequest = 50, Aspect = Aspect.AspectFit };
                    img.SetBinding(Image.SourceProperty, ".Thumbnail");
                    var img_frame = new MaterialFrame { Content = img, Elevation = 0, CornerRadius = 4 };
                    img_frame.SetValue (Grid.ColumnProperty, 0);
                    grid.Children.Add (img_frame);

                    var title = new SongTitle ();
                    title.SetValue (Grid.ColumnProperty, 1);
                    grid.Children.Add (title);

                    var touchEffect = new TouchEffect();
                    grid.Effects.Add(touchEffect);

                    return grid;
                }),
                Footer = trackListFooter
            };

            mainLayout.Children.Add (bottomPillLayout);

            chipFilter.SetBinding (ChipFilter.ActiveFiltersProperty, new Binding ("ActiveFilters", BindingMode.TwoWay));
            chipFilter.SetBinding (ChipFilter.ChipCommandProperty, new Binding ("FilterChipCommand", BindingMode.OneTime));
            chipFilter.SetBinding (ChipFilter.FilterButtonCommandProperty, new Binding ("FilterButtonCommand", BindingMode.OneTime));
            chipFilter.SetBinding(ChipFilter.LayoutButtonCommandProperty, new Binding ("ChangeLayoutCommand", BindingMode.OneTime));
            chipFilter.SetValue (ChipFilter.LayoutButtonIconProperty, "velreza.Images.Controls.GridViewIcon.svg");
            chipFilter.SetValue (ChipFilter.LayoutButtonEnabledProperty, true);
            chipFilter.SetBinding (ChipFilter.SortByProperty, new Binding ("CurrentSortingMethod", BindingMode.OneWay));
            chipFilter.SetValue (View.VerticalOptionsProperty, LayoutOptions.Start);

            var stackLayout = new Grid {
                Children =
                {
                    songsList,
                    chipFilter
                }
            };

            bottomPillLayout.SetValue (BottomPillLayout.LayoutContentProperty, stackLayout);

            songsList.SetBinding (ItemsView.ItemsSourceProperty, new Binding ("Songs"));

            bottomPillLayout.SetValue (BottomPillLayout.TimeIsVisibleProperty, true);
            bottomPillLayout.SetBinding (BottomPillLayout.ButtonColorProperty, new Binding ("ContinueColor", BindingMode.OneWay));
            bottomPillLayout.SetBinding (BottomPillLayout.ButtonCommandProperty, new Binding ("AdvanceCommand", BindingMode.OneTime));
            bottomPillLayout.SetBinding (BottomPillLayout.ButtonTextProperty, new Binding ("ContinueText", BindingMode.OneWay));
            bottomPillLayout.SetBinding (BottomPillLayout.ButtonTextColorProperty, new Binding ("ContinueTextColor", BindingMode.OneWay));
            bottomPillLayout.SetBinding (BottomPillLayout.ButtonTimeProperty, new Binding ("SelectionTime", BindingMode.OneWay));
            bottomPillLayout.SetBinding (BottomPillLayout.CancelCommandProperty, new Binding ("ClearCommand", BindingMode.OneTime));
            bottomPillLayout.SetBinding (BottomPillLayout.HasCancelButtonProperty, new Binding ("ShowClearButton", BindingMode.OneWay));

            TopBarPageContent = mainLayout;
        }
    }

}
