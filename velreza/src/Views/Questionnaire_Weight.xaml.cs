/*
 * Sets up the questionnaire page and makes heightFeetInput preselect "5 ft" when it gains focus
 * with nothing chosen.
 */
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Questionnaire_Weight : TopBarPageBase
    {
	    public Questionnaire_Weight ()
		{
			InitializeComponent ();

			heightFeetInput.Focused += (sender, args) =>
			{
				// An index of -1 means no selection yet, so a value the user already picked is
				// never overwritten.
				if (heightFeetInput.IsFocused && heightFeetInput.SelectedIndex == -1)
				{
					heightFeetInput.SelectedItem = "5 ft";
				}
			};
	    }
	}
}
