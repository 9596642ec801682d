/*
 * Page deriving from TopBarPageBase that only loads its compiled XAML layout when constructed.
 */
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Questionnaire_Goals : TopBarPageBase
    {
        public Questionnaire_Goals()
        {
            // Creates the XAML-declared elements, which stay unset until this runs.
            InitializeComponent();
        }
    }
}
