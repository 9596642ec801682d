/*
 * Code-behind for a XAML page built on TopBarPageBase, with its XAML compiled ahead of time.
 */
namespace velreza.Views {
    
    
    [Xamarin.Forms.Xaml.XamlCompilationAttribute(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class Questionnaire_Experience : velreza.Controls.TopBarPageBase {
        public Questionnaire_Experience() {
            // Creates the controls declared in the matching XAML file.
            InitializeComponent();
        }
    }
}
