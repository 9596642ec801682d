using velreza.Controls;
using velreza.Extensions;
using velreza.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChallengesHub : BottomBarPage {
    }
}
