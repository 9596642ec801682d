/*
 * Builds the TrackSelect page, a top-bar page whose layout comes from XAML compiled at build time.
 */
using velreza.Controls;
using velreza.ViewModels;
using ReactiveUI;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrackSelect : TopBarPageBase
    {
        public TrackSelect()
        {
            // Loads the XAML layout; controls named in the markup stay null until this runs.
            InitializeComponent();
        }
    }
}
