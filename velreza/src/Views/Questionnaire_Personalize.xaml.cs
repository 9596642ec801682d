/*
 * Code-behind for a page built on TopBarPageBase whose constructor only loads its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Questionnaire_Personalize: Controls.TopBarPageBase
    {
        public Questionnaire_Personalize()
        {
            // Creates the elements declared in XAML; they don't exist before this call.
            InitializeComponent();
        }
    }
}
