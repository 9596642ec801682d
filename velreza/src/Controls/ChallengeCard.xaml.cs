/*
 * Builds the challenge card's view tree in code: a seven-row grid with a workout summary, an
 * open-challenge panel, and a hidden finished-challenge panel laid over rows 2 to 5. Colors come
 * from application resources and font sizes depend on platform.
 */
using Galnovik.XamarinForms.Components;
using Xamarin.Forms;

namespace velreza.Controls {
    public partial class ChallengeCard : Frame {
        private void InitializeComponent() {
            Padding = new Thickness(0);
            SetValue(VisualElement.BackgroundColorProperty, ResourceColor("NeutralsDark1"));
            CornerRadius = 10f;

            var rootGrid = new Grid {
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions = {
                    new RowDefinition { Height = 66 },
                    new RowDefinition { Height = 32 },
                    new RowDefinition { Height = 46 },
                    new RowDefinition { Height = 27 },
                    new RowDefinition { Height = 36 },
                    new RowDefinition { Height = 13 },
                    new RowDefinition { Height = 34 }
                }
            };
            CompressedLayout.SetIsHeadless(rootGrid, false);

            newChallengeDot = new Circle {
                Margin = new Thickness(0, 8, 8, 0),
                HeightRequest = 12,
                HorizontalOptions = LayoutOptions.End,
                IsVisible = false,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 12
            };
            newChallengeDot.SetValue(VisualElement.BackgroundColorProperty, ResourceColor("DifficultyAdvanced"));
            rootGrid.Children.Add(Place(newChallengeDot, 0, 0));

            // Workout summary: cover, title, artist and difficulty.
            var workoutGrid = new Grid {
                Margin = new Thickness(16, 16, 16, 0),
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions = {
                    new RowDefinition { Height = 17 },
                    new RowDefinition { Height = 2 },
                    new RowDefinition { Height = 14 },
                    new RowDefinition { Height = 6 },
                    new RowDefinition { Height = 11 }
                },
                ColumnDefinitions = {
                    new ColumnDefinition { Width = 47 },
                    new ColumnDefinition { Width = 16 },
                    new ColumnDefinition { Width = 6 },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            CompressedLayout.SetIsHeadless(workoutGrid, false);

            albumArt = new Image { Aspect = Aspect.AspectFit };
            var albumFrame = new KeepAspectFrame {
                Padding = new Thickness(0),
                BackgroundColor = Color.Transparent,
                Content = albumArt
            };
            albumFrame.SetValue(KeepAspectFrame.AspectRatioProperty, 1d);
            albumFrame.SetValue(KeepAspectFrame.AspectTypeProperty, KeepAspectFrame.AspectTypes.HeightControlsWidth);
            workoutGrid.Children.Add(Place(albumFrame, 0, 0, rowSpan: 5));

            workoutTitle = new Label {
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = ResourceColor("TextLightPrimary"),
                VerticalTextAlignment = TextAlignment.Start
            };
            workoutGrid.Children.Add(Place(workoutTitle, 0, 2, columnSpan: 2));

            workoutArtist = new Label {
                FontSize = PlatformFontSize(9, 12),
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = ResourceColor("TextDarkSecondary"),
                VerticalTextAlignment = TextAlignment.Start
            };
            workoutGrid.Children.Add(Place(workoutArtist, 2, 2, columnSpan: 2));

            difficultyDot = new Circle {
                HeightRequest = 6,
                IsVisible = false,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 6
            };
            workoutGrid.Children.Add(Place(difficultyDot, 4, 2));

            difficultyLabel = new Label {
                Margin = new Thickness(4, 0, 0, 0),
                FontSize = PlatformFontSize(7, 9),
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = ResourceColor("TextLightPrimary"),
                TextTransform = TextTransform.Uppercase,
                VerticalTextAlignment = TextAlignment.Center
            };
            workoutGrid.Children.Add(Place(difficultyLabel, 4, 3));

            rootGrid.Children.Add(Place(workoutGrid, 0, 0));

            var divider = new ContentView {
                Margin = new Thickness(16, 0),
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.Center
            };
            divider.SetValue(VisualElement.BackgroundColorProperty, ResourceColor("NeutralsDark3"));
            rootGrid.Children.Add(Place(divider, 1, 0));

            // Open challenge: opponent and the score to beat.
            userGridActive = new Grid {
                Margin = new Thickness(16, 0),
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions = {
                    new RowDefinition { Height = 18 },
                    new RowDefinition { Height = 2 },
                    new RowDefinition { Height = 14 },
                    new RowDefinition { Height = 12 }
                },
                ColumnDefinitions = {
                    new ColumnDefinition { Width = 44 },
                    new ColumnDefinition { Width = 15 },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = 120 }
                }
            };
            CompressedLayout.SetIsHeadless(userGridActive, false);

            profilePic = new Image { Aspect = Aspect.AspectFill };
            var profileCircle = new Circle { Content = profilePic };
            var profileFrame = new KeepAspectFrame {
                Padding = new Thickness(0),
                BackgroundColor = Color.Transparent,
                Content = profileCircle
            };
            profileFrame.SetValue(KeepAspectFrame.AspectRatioProperty, 1d);
            profileFrame.SetValue(KeepAspectFrame.AspectTypeProperty, KeepAspectFrame.AspectTypes.HeightControlsWidth);
            userGridActive.Children.Add(Place(profileFrame, 0, 0, rowSpan: 4));

            username = new Label {
                FontAttributes = FontAttributes.Bold,
                FontSize = PlatformFontSize(12, 14),
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = ResourceColor("TextLightPrimary"),
                VerticalTextAlignment = TextAlignment.Center
            };
            userGridActive.Children.Add(Place(username, 0, 2, rowSpan: 3));

            location = new Label {
                FontSize = PlatformFontSize(9, 12),
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = ResourceColor("TextDarkSecondary"),
                VerticalTextAlignment = TextAlignment.Start
            };
            userGridActive.Children.Add(Place(location, 2, 2));

            score = new Label {
                FontAttributes = FontAttributes.Bold,
                FontSize = PlatformFontSize(26, 34),
                HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = ResourceColor("PrimaryMain"),
                VerticalTextAlignment = TextAlignment.Start
            };
            userGridActive.Children.Add(Place(score, 0, 3, rowSpan: 3));

            var scoreCaption = new Label {
                FontAttributes = FontAttributes.Bold,
                FontSize = PlatformFontSize(10, 12),
                HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap,
                Text = "SCORE TO BEAT",
                TextColor = ResourceColor("TextLightPrimary"),
                VerticalTextAlignment = TextAlignment.Start
            };
            userGridActive.Children.Add(Place(scoreCaption, 3, 3));

            rootGrid.Children.Add(Place(userGridActive, 2, 0));

            // Finished challenge: both players side by side.
            userGridCompleted = new Grid {
                Margin = new Thickness(16, 0),
                ColumnSpacing = 0,
                IsVisible = false,
                RowSpacing = 0,
                RowDefinitions = {
                    new RowDefinition { Height = 20 },
                    new RowDefinition { Height = new GridLength(2.5, GridUnitType.Star) },
                    new RowDefinition { Height = 44 },
                    new RowDefinition { Height = new GridLength(12.5, GridUnitType.Star) },
                    new RowDefinition { Height = 11 }
                },
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(123.5, GridUnitType.Star) },
                    new ColumnDefinition { Width = 13 },
                    new ColumnDefinition { Width = 5 },
                    new ColumnDefinition { Width = 44 },
                    new ColumnDefinition { Width = 14 },
                    new ColumnDefinition { Width = 44 },
                    new ColumnDefinition { Width = 5 },
                    new ColumnDefinition { Width = 13 },
                    new ColumnDefinition { Width = new GridLength(123.5, GridUnitType.Star) }
                }
            };
            CompressedLayout.SetIsHeadless(userGridCompleted, false);

            challengerUsername = new Label {
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = ResourceColor("TertiarySilverLight")
            };
            userGridCompleted.Children.Add(Place(challengerUsername, 0, 0, columnSpan: 4));

            var challengedNameLabel = new Forms9Patch.Label();
            challengedNameLabel.SetValue(Forms9Patch.Label.AutoFitProperty, Forms9Patch.AutoFit.Width);
            challengedNameLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            challengedNameLabel.SetValue(Label.FontSizeProperty, 14d);
            challengedNameLabel.SetValue(Label.HorizontalTextAlignmentProperty, TextAlignment.End);
            challengedNameLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
            challengedNameLabel.SetValue(Label.TextColorProperty, ResourceColor("TertiarySilverLight"));
            challengedUsername = challengedNameLabel;
            userGridCompleted.Children.Add(Place(challengedNameLabel, 0, 5, columnSpan: 4));

            var challengerScoreLabel = new Forms9Patch.Label();
            challengerScoreLabel.SetValue(Forms9Patch.Label.AutoFitProperty, Forms9Patch.AutoFit.Width);
            challengerScoreLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            challengerScoreLabel.SetValue(Label.FontSizeProperty, 24d);
            challengerScoreLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.NoWrap);
            challengerScoreLabel.SetValue(Label.TextProperty, "0");
            challengerScoreLabel.SetValue(Label.TextColorProperty, ResourceColor("TertiarySilverLight"));
            challengerScore = challengerScoreLabel;
            userGridCompleted.Children.Add(Place(challengerScoreLabel, 2, 0));

            challengedScore = new Label {
                FontAttributes = FontAttributes.Bold,
                FontSize = 24,
                HorizontalTextAlignment = TextAlignment.End,
                LineBreakMode = LineBreakMode.NoWrap,
                Text = "0",
                TextColor = ResourceColor("TertiarySilverLight")
            };
            userGridCompleted.Children.Add(Place(challengedScore, 2, 8));

            challengerTrophy = new SVGImage {
                IsVisible = false,
                Color = ResourceColor("PrimaryMain")
            };
            challengerTrophy.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.MenuBar.NavChallenges.svg");
            userGridCompleted.Children.Add(Place(challengerTrophy, 2, 1));

            challengedTrophy = new SVGImage {
                IsVisible = false,
                Color = ResourceColor("PrimaryMain")
            };
            challengedTrophy.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.MenuBar.NavChallenges.svg");
            userGridCompleted.Children.Add(Place(challengedTrophy, 2, 7));

            challengerImage = new Image { Aspect = Aspect.AspectFill };
            var challengerInner = new Circle {
                Margin = new Thickness(2),
                HasShadow = false,
                Content = challengerImage
            };
            challengerRing = new Circle {
                Padding = new Thickness(0),
                BackgroundColor = Color.Transparent,
                Content = challengerInner
            };
            userGridCompleted.Children.Add(Place(challengerRing, 2, 3));

            challengedImage = new Image { Aspect = Aspect.AspectFill };
            var challengedInner = new Circle {
                Margin = new Thickness(2),
                HasShadow = false,
                Content = challengedImage
            };
            challengedRing = new Circle {
                Padding = new Thickness(0),
                BackgroundColor = Color.Transparent,
                Content = challengedInner
            };
            userGridCompleted.Children.Add(Place(challengedRing, 2, 5));

            tieIcon = new SVGImage {
                HeightRequest = 7.5,
                VerticalOptions = LayoutOptions.Start
            };
            tieIcon.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.Challenges.Tie.svg");
            userGridCompleted.Children.Add(Place(tieIcon, 2, 3, columnSpan: 3));

            var versusIcon = new SVGImage {
                HeightRequest = 18,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 21
            };
            versusIcon.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.Challenges.VS.svg");
            userGridCompleted.Children.Add(Place(versusIcon, 2, 3, columnSpan: 3));

            completedDate = new Label {
                Padding = new Thickness(0, 5, 0, 0),
                FontAttributes = FontAttributes.Bold,
                FontSize = 9,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = ResourceColor("TertiarySilverLight"),
                VerticalTextAlignment = TextAlignment.Start
            };
            userGridCompleted.Children.Add(Place(completedDate, 3, 0, columnSpan: 9));

            rootGrid.Children.Add(Place(userGridCompleted, 2, 0, rowSpan: 4));

            daysLeft = new Label {
                FontAttributes = FontAttributes.Bold,
                FontSize = 16,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap,
                TextColor = ResourceColor("TertiarySilverLight")
            };
            rootGrid.Children.Add(Place(daysLeft, 6, 0));

            cardButton = new Button { BackgroundColor = Color.Transparent };
            rootGrid.Children.Add(Place(cardButton, 0, 0, rowSpan: 7));

            buttonsGrid = new Grid {
                Margin = new Thickness(16, 0),
                ColumnSpacing = 0,
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(154, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(200, GridUnitType.Star) }
                }
            };
            CompressedLayout.SetIsHeadless(buttonsGrid, false);

            var declineIcon = new SVGImage {
                HeightRequest = 14,
                WidthRequest = 14,
                Color = ResourceColor("TextDarkDisabled")
            };
            declineIcon.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.Controls.X.svg");
            var declineText = new Label {
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                Text = "Decline",
                TextColor = ResourceColor("TextDarkDisabled"),
                VerticalTextAlignment = TextAlignment.Center
            };
            var declineContent = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                Spacing = 8,
                Children = { declineIcon, declineText }
            };
            declineButton = new PillButton { VerticalOptions = LayoutOptions.Fill };
            declineButton.SetValue(Forms9Patch.Button.BackgroundColorProperty, Color.Transparent);
            declineButton.SetValue(Forms9Patch.ContentView.ContentProperty, declineContent);
            buttonsGrid.Children.Add(Place(declineButton, 0, 0));

            var viewMatchIcon = new SVGImage {
                HeightRequest = 16,
                WidthRequest = 16
            };
            viewMatchIcon.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.Controls.VSIcon.svg");
            var viewMatchText = new Label {
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.NoWrap,
                Text = "View Match",
                TextColor = ResourceColor("TextLightPrimary"),
                VerticalTextAlignment = TextAlignment.Center
            };
            var viewMatchContent = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                Spacing = 8,
                Children = { viewMatchIcon, viewMatchText }
            };
            viewMatchButton = new PillButton { VerticalOptions = LayoutOptions.Fill };
            viewMatchButton.SetValue(Forms9Patch.Button.BackgroundColorProperty, ResourceColor("PrimaryMain"));
            viewMatchButton.SetValue(Forms9Patch.ContentView.ContentProperty, viewMatchContent);
            buttonsGrid.Children.Add(Place(viewMatchButton, 0, 1));

            rootGrid.Children.Add(Place(buttonsGrid, 4, 0));

            viewResultButton = new Button {
                BackgroundColor = Color.Transparent,
                IsVisible = false
            };
            rootGrid.Children.Add(Place(viewResultButton, 0, 0, rowSpan: 7));

            Content = rootGrid;
        }

        private static Color ResourceColor(string key) {
            return (Color)Application.Current.Resources[key];
        }

        private static double PlatformFontSize(double android, double iOS) {
            switch (Device.RuntimePlatform) {
                case Device.Android:
                    return android;
                case Device.iOS:
                    return iOS;
                default:
                    // Platforms other than Android and iOS get size 0.
                    return 0d;
            }
        }

        /// <summary>
        /// Returns the view so it can go straight into Children.Add.
        /// </summary>
        private static T Place<T>(T view, int row, int column, int rowSpan = 1, int columnSpan = 1) where T : BindableObject {
            Grid.SetRow(view, row);
            Grid.SetColumn(view, column);
            Grid.SetRowSpan(view, rowSpan);
            Grid.SetColumnSpan(view, columnSpan);
            return view;
        }
    }
}
