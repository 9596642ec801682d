/*
 * Page code-behind that keeps the list footer's height equal to the bottom pill layout's height
 * whenever that layout resizes.
 */
namespace velreza.Views
{
	using Controls;

	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;

	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Questionnaire_Genre : TopBarPageBase
    {
        public Questionnaire_Genre() 
        {
            // Must run first, because it creates the named bottomPillLayout and listFooter
            // elements used below.
            InitializeComponent();
            
            // Repeats on every size change, so the footer follows later layout passes and not only
            // the height at construction.
            this.bottomPillLayout.SizeChanged += (sender, e) => listFooter.HeightRequest = bottomPillLayout.BottomLayoutHeight;
        }
    }
}
