/*
 * Code-behind for a compiled XAML page built on the shared page base; construction just loads
 * markup.
 */
using velreza.ViewModels;
using Prism.Mvvm;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResetPassword : Controls.GalnovikPageBase
    {
        public ResetPassword ()
        {
            // Builds the controls declared in XAML; named elements stay null until this runs.
            InitializeComponent ();

        }
    }
}
