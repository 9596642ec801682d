/*
 * Builds the freestyle end screen in code: stats meters, punch counts, a duration pill, a share
 * button and suggested workouts, stacked in a scroll view and bound to the auto-wired view model.
 */
using Galnovik.XamarinForms.Components;
using Galnovik.XamarinForms.Converters;
using velreza.Controls;
using velreza.ViewModels;
using Prism.Mvvm;
using Xamarin.Forms;

namespace velreza.Views
{
    public partial class EndScreen_Freestyle : TopBarPageBase
    {
        /// <summary>
        /// Picks the tablet value on tablets and the other value otherwise, so IdiomValue(60d, 40d)
        /// gives 40 on a phone.
        /// </summary>
        private static T IdiomValue<T>(T tablet, T other) => Device.Idiom == TargetIdiom.Tablet ? tablet : other;

        private static T AppResource<T>(string key) => (T)Application.Current.Resources[key];

        /// <summary>
        /// The force and velocity frames share column 3, and their visibility is bound to GO with
        /// opposite sense, so only one of them shows.
        /// </summary>
        private void InitializeComponent()
        {
            var boolInverseConverter = new BoolInverseConverter();
            var intToBoolConverter = new IntToBoolConverter();
            Resources = new ResourceDictionary
            {
                { "BoolInverseConverter", boolInverseConverter },
                { "IntToBoolConverter", intToBoolConverter }
            };
            SetValue(ViewModelLocator.AutowireViewModelProperty, true);
            BackgroundColor = AppResource<Color>("BackgroundDarkPrimary");

            string fontFamily = AppResource<string>("Label-Standard-Medium");
            Color textLightPrimary = AppResource<Color>("TextLightPrimary");
            Color neutralsGray4 = AppResource<Color>("NeutralsGray4");

            var mainGrid = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
            CompressedLayout.SetIsHeadless(mainGrid, true);
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = 56 });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = IdiomValue(60d, 40d) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = IdiomValue(75d, 50d) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = 56 });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = IdiomValue(189d, 126d) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = 56 });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = IdiomValue(60d, 40d) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = IdiomValue(45d, 30d) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = 40 });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = IdiomValue(105d, 70d) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = 40 });

            var checkmark = new SVGImage
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            checkmark.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.WorkoutSelect.Checkmark.svg");
            Grid.SetRow(checkmark, 1);
            mainGrid.Children.Add(checkmark);

            var titleLabel = new Label
            {
                FontFamily = fontFamily,
                FontSize = IdiomValue(42d, 28d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "Freestyle Finished!",
                TextColor = textLightPrimary,
                VerticalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.End
            };
            Grid.SetRow(titleLabel, 2);
            mainGrid.Children.Add(titleLabel);

            var statsGrid = new Grid();
            CompressedLayout.SetIsHeadless(statsGrid, true);
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = IdiomValue(new GridLength(24, GridUnitType.Star), new GridLength(24)) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 97 });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 97 });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = IdiomValue(new GridLength(24, GridUnitType.Star), new GridLength(24)) });

            var streakMeter = new FillMeter();
            streakMeter.SetValue(FillMeter.IsFakeMeterProperty, true);
            streakMeter.SetValue(FillMeter.TextProperty, "BEST STREAK");
            streakMeter.SetValue(FillMeter.TextFontSizeProperty, 9d);
            streakMeter.SetBinding(FillMeter.TopNumberIntProperty, new Binding("BestStreak", BindingMode.OneTime));
            var streakFrame = new KeepAspectFrame
            {
                Margin = new Thickness(0, 0, 0, 7),
                BackgroundColor = Color.Transparent,
                HasShadow = false,
                UsePadding = true
            };
            streakFrame.SetValue(KeepAspectFrame.AspectRatioProperty, 1d);
            streakFrame.SetValue(KeepAspectFrame.AspectTypeProperty, KeepAspectFrame.AspectTypes.HeightControlsWidth);
            streakFrame.Content = streakMeter;
            Grid.SetColumn(streakFrame, 1);
            statsGrid.Children.Add(streakFrame);

            var countStack = new StackLayout
            {
                Margin = new Thickness(0, -12, 0, 0),
                Orientation = StackOrientation.Vertical,
                Spacing = 0
            };
            var punchCountLabel = new Label
            {
                FontFamily = fontFamily,
                FontSize = IdiomValue(72d, 48d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = textLightPrimary,
                TextTransform = TextTransform.None,
                VerticalTextAlignment = TextAlignment.Center
            };
            punchCountLabel.SetBinding(Label.TextProperty, new Binding("PunchCount", BindingMode.OneTime));
            countStack.Children.Add(punchCountLabel);
            countStack.Children.Add(new Label
            {
                FontFamily = fontFamily,
                FontSize = IdiomValue(14d, 9d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "PUNCHES THROWN",
                TextColor = textLightPrimary,
                TextTransform = TextTransform.None,
                VerticalTextAlignment = TextAlignment.Center
            });
            countStack.Children.Add(new BoxView { HeightRequest = 10 });
            var ppmLabel = new Label
            {
                FontFamily = fontFamily,
                FontSize = IdiomValue(36d, 24d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = textLightPrimary,
                TextTransform = TextTransform.None,
                VerticalTextAlignment = TextAlignment.Center
            };
            ppmLabel.SetBinding(Label.TextProperty, new Binding("PPM", BindingMode.OneTime));
            countStack.Children.Add(ppmLabel);
            countStack.Children.Add(new Label
            {
                FontFamily = fontFamily,
                FontSize = IdiomValue(14d, 9d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "AVG. PPM",
                TextColor = textLightPrimary,
                TextTransform = TextTransform.None,
                VerticalTextAlignment = TextAlignment.Center
            });
            Grid.SetColumn(countStack, 2);
            statsGrid.Children.Add(countStack);

            var forceFrame = new KeepAspectFrame
            {
                Margin = new Thickness(0, 0, 0, 7),
                BackgroundColor = Color.Transparent,
                HasShadow = false
            };
            forceFrame.SetValue(KeepAspectFrame.AspectRatioProperty, 1d);
            forceFrame.SetValue(KeepAspectFrame.AspectTypeProperty, KeepAspectFrame.AspectTypes.HeightControlsWidth);
            forceFrame.SetBinding(IsVisibleProperty, new Binding("GO", BindingMode.OneTime, boolInverseConverter));
            forceFrame.UsePadding = true;
            var forceMeter = new FillMeter();
            forceMeter.SetBinding(FillMeter.BottomNumberProperty, new Binding("MaxForceRating", BindingMode.OneTime));
            forceMeter.SetBinding(FillMeter.FillColorProperty, new Binding("ForceFill", BindingMode.OneTime));
            forceMeter.SetValue(FillMeter.TextProperty, "Force Rating");
            forceMeter.SetValue(FillMeter.TextFontSizeProperty, 9d);
            forceMeter.SetBinding(FillMeter.TopNumberIntProperty, new Binding("AverageForceRating", BindingMode.OneTime));
            forceFrame.Content = forceMeter;
            Grid.SetColumn(forceFrame, 3);
            statsGrid.Children.Add(forceFrame);

            var velocityFrame = new KeepAspectFrame
            {
                Margin = new Thickness(0, 0, 0, 7),
                BackgroundColor = Color.Transparent,
                HasShadow = false
            };
            velocityFrame.SetValue(KeepAspectFrame.AspectRatioProperty, 1d);
            velocityFrame.SetValue(KeepAspectFrame.AspectTypeProperty, KeepAspectFrame.AspectTypes.HeightControlsWidth);
            velocityFrame.SetBinding(IsVisibleProperty, new Binding("GO", BindingMode.OneTime));
            velocityFrame.UsePadding = true;
            var velocityMeter = new FillMeter();
            velocityMeter.SetValue(FillMeter.IsFakeMeterProperty, true);
            velocityMeter.MPH = IdiomValue(27, 18);
            velocityMeter.SetValue(FillMeter.TextProperty, "Velocity");
            velocityMeter.SetValue(FillMeter.TextFontSizeProperty, 9d);
            velocityMeter.SetBinding(FillMeter.TopNumberFloatProperty, new Binding("AverageVelocity", BindingMode.OneTime));
            velocityFrame.Content = velocityMeter;
            Grid.SetColumn(velocityFrame, 3);
            statsGrid.Children.Add(velocityFrame);

            Grid.SetRow(statsGrid, 4);
            mainGrid.Children.Add(statsGrid);

            var durationPill = new Pill
            {
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = IdiomValue(90d, 60d)
            };
            durationPill.SetValue(Forms9Patch.ContentView.BackgroundColorProperty, neutralsGray4);
            var trackTimeLabel = new Label
            {
                FontFamily = fontFamily,
                FontSize = IdiomValue(27d, 18d),
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = Color.White,
                VerticalTextAlignment = TextAlignment.Center
            };
            trackTimeLabel.SetBinding(Label.TextProperty, new Binding("TrackTime", BindingMode.OneTime));
            durationPill.SetValue(Forms9Patch.ContentView.ContentProperty, trackTimeLabel);
            Grid.SetRow(durationPill, 6);
            mainGrid.Children.Add(durationPill);

            var durationLabel = new Label
            {
                FontFamily = fontFamily,
                FontSize = IdiomValue(27d, 18d),
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "Duration",
                TextColor = neutralsGray4,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(durationLabel, 7);
            mainGrid.Children.Add(durationLabel);

            var shareGrid = new Grid { ColumnSpacing = 8 };
            CompressedLayout.SetIsHeadless(shareGrid, true);
            shareGrid.SetBinding(IsVisibleProperty, new Binding("ShowShareToSocialButton", BindingMode.OneTime));
            shareGrid.RowDefinitions.Add(new RowDefinition { Height = IdiomValue(30d, 20d) });
            shareGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            var shareArrow = new SVGImage();
            shareArrow.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.Endscreen.ShareResultsArrow.svg");
            shareArrow.SetBinding(SVGImage.ColorProperty, new Binding("ButtonColor", BindingMode.OneWay));
            Grid.SetRow(shareArrow, 0);
            shareGrid.Children.Add(shareArrow);

            var shareLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Share\nResults",
                VerticalTextAlignment = TextAlignment.Start
            };
            shareLabel.SetBinding(Label.TextColorProperty, new Binding("ButtonColor", BindingMode.OneWay));
            Grid.SetRow(shareLabel, 1);
            shareGrid.Children.Add(shareLabel);

            var shareButton = new Button { BackgroundColor = Color.Transparent };
            shareButton.SetBinding(Button.CommandProperty, new Binding("ShareToSocialCommand", BindingMode.OneTime));
            Grid.SetRowSpan(shareButton, 2);
            shareGrid.Children.Add(shareButton);

            Grid.SetRow(shareGrid, 9);
            mainGrid.Children.Add(shareGrid);

            var suggestionTitleGrid = new Grid
            {
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.Fill
            };
            CompressedLayout.SetIsHeadless(suggestionTitleGrid, false);
            suggestionTitleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16, GridUnitType.Star) });
            suggestionTitleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(382, GridUnitType.Star) });
            suggestionTitleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16, GridUnitType.Star) });

            var suggestionTitleLabel = new Label
            {
                FontFamily = fontFamily,
                FontSize = IdiomValue(21d, 14d),
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.White,
                TextTransform = TextTransform.Uppercase,
                VerticalTextAlignment = TextAlignment.Center
            };
            suggestionTitleLabel.SetBinding(IsVisibleProperty, new Binding("ShowSuggestedWorkouts", BindingMode.OneWay, intToBoolConverter));
            suggestionTitleLabel.SetBinding(Label.TextProperty, new Binding("SuggestionTitle", BindingMode.OneWay));
            Grid.SetColumn(suggestionTitleLabel, 1);
            suggestionTitleGrid.Children.Add(suggestionTitleLabel);

            var suggestionsGrid = new SuggestionsGrid { VerticalOptions = LayoutOptions.FillAndExpand };
            suggestionsGrid.SetBinding(IsVisibleProperty, new Binding("ShowSuggestedWorkouts", BindingMode.OneWay, intToBoolConverter));
            suggestionsGrid.SetBinding(SuggestionsGrid.SuggestedWorkoutCountProperty, new Binding("ShowSuggestedWorkouts", BindingMode.OneWay));

            var contentStack = new StackLayout { Spacing = 0 };
            contentStack.Children.Add(mainGrid);
            contentStack.Children.Add(suggestionTitleGrid);
            contentStack.Children.Add(suggestionsGrid);

            var scrollView = new ScrollView { Content = contentStack };
            TopBarPageContent = scrollView;
        }
    }
}
