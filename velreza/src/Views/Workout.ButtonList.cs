/*
 * Builds the workout menu in code as a grid of equal-height rows: four text buttons, an image
 * button and a fifth text button. Each is bound by property name to a command on the page's
 * binding context, and the image button also binds its picture.
 */
using velreza.Controls;
using velreza.ViewModels;
using Xamarin.Forms;


namespace velreza.Views
{
    public partial class Workout : BottomBarPage
    {
        private Grid workoutGrid;

        public Workout()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            workoutGrid = new Grid();

            AddButton("TRAINER LED", nameof(WorkoutViewModel.TrainerLedCommand), 0);
            AddButton("PUNCH TRACKS", nameof(WorkoutViewModel.PunchTracksCommand), 1);
            AddButton("SPARRING", nameof(WorkoutViewModel.SparringCommand), 2);
            AddButton("BUILD & RESTORE", nameof(WorkoutViewModel.BuildRestoreCommand), 3);

            var freestyleButton = new ImageButton { Aspect = Aspect.AspectFit };
            freestyleButton.SetBinding(ImageButton.SourceProperty, nameof(WorkoutViewModel.FreestyleImage));
            freestyleButton.SetBinding(ImageButton.CommandProperty, nameof(WorkoutViewModel.FreestyleCommand));
            AddRow(freestyleButton, 4);

            AddButton("THUMBOXER", nameof(WorkoutViewModel.ThumboxerCommand), 5);

            Content = workoutGrid;
        }

        private void AddButton(string text, string commandPath, int row)
        {
            var button = new Button { Text = text };
            button.SetBinding(Button.CommandProperty, commandPath);
            AddRow(button, row);
        }

        /// <summary>
        /// Each call adds one star-height row and places the view at the given index, so with six
        /// calls every row gets a sixth of the height.
        /// </summary>
        private void AddRow(View view, int row)
        {
            workoutGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            Grid.SetRow(view, row);
            workoutGrid.Children.Add(view);
        }
    }
}
