/*
 * Builds the workout page in code. It sets the title, turns on Prism view-model autowiring and
 * hides the navigation bar, then makes the page content a grid of four rows and two columns
 * holding six tappable tiles. CreateTile builds each tile with its own image, caption and command
 * path. Most images come from resource names resolved by CreateResourceImage, but the freestyle
 * image binds one-time to the view model's FreestyleImage.
 */
using velreza.Controls;
using velreza.MarkupExtensions;
using velreza.ViewModels;
using Prism.Mvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    public partial class Workout : BottomBarPage
    {
        private void InitializeComponent()
        {
            Title = "Workout";
            SetValue(ViewModelLocator.AutowireViewModelProperty, (bool?)true);
            BackgroundColor = (Color)Application.Current.Resources["BackgroundDarkPrimary"];
            NavigationPage.SetHasNavigationBar(this, false);

            var grid = new Grid
            {
                ColumnSpacing = 16,
                RowSpacing = 16,
                StyleId = "workoutGrid"
            };
            CompressedLayout.SetIsHeadless(grid, true);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            workoutGrid = grid;

            grid.Children.Add(CreateTile(0, 0, 2, CreateResourceImage("Workout.ClassTile.png"), "TRAINER CLASSES", "TrainerLedCommand"));
            grid.Children.Add(CreateTile(1, 0, 2, CreateResourceImage("Workout.PunchTracksTile.png"), "PUNCH TRACKS", "PunchTracksCommand"));
            grid.Children.Add(CreateTile(2, 0, 1, CreateResourceImage("Workout.SparringTile.png"), "SPARRING", "SparringCommand"));
            grid.Children.Add(CreateTile(2, 1, 1, CreateResourceImage("Workout.StrengthTile.png"), "STRENGTH", "BuildRestoreCommand"));

            var freestyleImage = new Image { Aspect = Aspect.AspectFit };
            freestyleImage.SetBinding(Image.SourceProperty, new Binding("FreestyleImage", BindingMode.OneTime));
            grid.Children.Add(CreateTile(3, 0, 1, freestyleImage, "FREESTYLE", "FreestyleCommand"));

            grid.Children.Add(CreateTile(3, 1, 1, CreateResourceImage("Workout.ThumboxerTile.png"), "THUMBOXER", "ThumboxerCommand"));

            SetValue(BottomBarPageContentProperty, grid);
        }

        private static Image CreateResourceImage(string resource)
        {
            // ProvideValue is called with no service provider, and its result is cast to string
            // for ImageSource.FromFile.
            var extension = new ImageResourceExtension { Source = resource };
            return new Image
            {
                Aspect = Aspect.AspectFit,
                Source = ImageSource.FromFile((string)extension.ProvideValue(null))
            };
        }

        private static Frame CreateTile(int row, int column, int columnSpan, Image image, string text, string commandPath)
        {
            // Tablets get 16 padding and 24-point text; other devices get 8 and 16.
            bool isTablet = Device.Idiom == TargetIdiom.Tablet;

            var imageFrame = new KeepAspectFrame
            {
                BackgroundColor = Color.Transparent,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.End,
                IsClippedToBounds = true,
                UsePadding = true,
                Content = image
            };
            imageFrame.SetValue(KeepAspectFrame.AspectRatioProperty, 0.4668);
            imageFrame.SetValue(KeepAspectFrame.AspectTypeProperty, KeepAspectFrame.AspectTypes.HeightControlsWidth);
            // With all flags proportional, x = 1 aligns the image to the right edge, and y = 0.5
            // centres it vertically at full size.
            AbsoluteLayout.SetLayoutBounds(imageFrame, new Rectangle(1, 0.5, 1, 1));
            AbsoluteLayout.SetLayoutFlags(imageFrame, AbsoluteLayoutFlags.All);

            var label = new Label
            {
                Padding = new Thickness(isTablet ? 16 : 8),
                FontFamily = (string)Application.Current.Resources["Label-Standard-Medium"],
                FontSize = isTablet ? 24 : 16,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                Text = text,
                TextColor = (Color)Application.Current.Resources["TextLightPrimary"]
            };
            // The label spans 0.958 of the tile width, anchored right, which leaves a small left
            // inset.
            AbsoluteLayout.SetLayoutBounds(label, new Rectangle(1, 0.5, 0.958, 1));
            AbsoluteLayout.SetLayoutFlags(label, AbsoluteLayoutFlags.All);

            var button = new Button { BackgroundColor = Color.Transparent };
            button.SetBinding(Button.CommandProperty, new Binding(commandPath, BindingMode.OneTime));
            AbsoluteLayout.SetLayoutBounds(button, new Rectangle(0.5, 0.5, 1, 1));
            AbsoluteLayout.SetLayoutFlags(button, AbsoluteLayoutFlags.All);

            var layout = new AbsoluteLayout();
            layout.Children.Add(imageFrame);
            layout.Children.Add(label);
            // The transparent full-size button is added last so it sits on top and takes taps over
            // both image and label.
            layout.Children.Add(button);

            var frame = new Frame
            {
                Padding = new Thickness(0),
                BackgroundColor = (Color)Application.Current.Resources["NeutralsDark1"],
                CornerRadius = 5f,
                Content = layout
            };
            Grid.SetRow(frame, row);
            // Spanning tiles keep the default column 0, so each call with columnSpan 2 passes
            // column 0. For example, CreateTile(0, 0, 2, …) fills row 0 across both columns.
            if (columnSpan > 1)
            {
                Grid.SetColumnSpan(frame, columnSpan);
            }
            else
            {
                Grid.SetColumn(frame, column);
            }
            return frame;
        }
    }
}
