using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.Controls;

namespace velreza.Views
{
    public partial class Preferences : TopBarPageBase
    {
        [GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private void __InitComponentRuntime()
        {
            this.LoadFromXaml(typeof(Preferences));
            pairGrid = this.FindByName<Grid>("pairGrid");
            volumeGrid = this.FindByName<Grid>("volumeGrid");
            windowEarly = this.FindByName<CustomEntry>("windowEarly");
            windowLate = this.FindByName<CustomEntry>("windowLate");
        }
    }
}
