/*
 * Code-behind for a compiled XAML page built on TopBarPageBase; it only loads its declared layout.
 */
using System.Reactive.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.Controls;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Questionnaire_Gender : TopBarPageBase
    {
        public Questionnaire_Gender()
        {
            // Creates the XAML-declared elements, so code touching them must come after this call.
            InitializeComponent();
        }
    }
}
