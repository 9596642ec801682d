using System.Reactive;
using velreza.Controls;
using velreza.ViewModels;
using ReactiveUI;
using Serilog;
using Svg.Skia;
using Xamarin.Forms.Xaml;


namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_Freestyle : TopBarPageBase
    {

    }
}
