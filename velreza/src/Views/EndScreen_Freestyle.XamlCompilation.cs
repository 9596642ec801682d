using DryIoc;
using Forms9Patch;
using velreza.Controls;
using velreza.ViewModels;
using Prism.Ioc;
using ReactiveUI;
using ReactiveUI.XamForms;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EndScreen_Freestyle : TopBarPageBase
    {
        
	}
}
