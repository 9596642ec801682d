using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_GO : velreza.Controls.GalnovikPageBase
    {
    }
}
