/*
 * Code-behind for a XAML view whose markup is compiled at build time.
 */
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Questionnaire_UsePlan
    {
        public Questionnaire_UsePlan()
        {
            // Builds the declared controls; they don't exist before this call.
            InitializeComponent();
        }
    }
}
