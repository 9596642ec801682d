/*
 * Code-behind for a page built on TopBarPageBase, with its XAML compiled at build time; the
 * constructor only loads the markup.
 */
using Galnovik.XamarinForms.Converters;
using velreza.Controls;
using velreza.ViewModels;
using Prism.DryIoc;
using Prism.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Questionnaire_ProfileImage : TopBarPageBase
    {
        public Questionnaire_ProfileImage()
        {
            // Creates the controls declared in the XAML, so named elements stay null until this
            // call returns.
            InitializeComponent();
        }
    }
}
