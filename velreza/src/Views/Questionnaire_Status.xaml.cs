/*
 * Code-behind for a compiled XAML page whose constructor only builds the layout defined in markup.
 */
using velreza.Controls;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Questionnaire_Status : TopBarPageBase
    {
        public Questionnaire_Status()
        {
            InitializeComponent();
        }
    }
}
