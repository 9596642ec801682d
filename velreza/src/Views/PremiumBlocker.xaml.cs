/*
 * Code-behind for a compiled XAML page based on GalnovikPageBase, adding no logic beyond loading
 * its markup.
 */
using Galnovik.XamarinForms.Components;
using velreza.Controls;
using velreza.ViewModels;
using Prism.Mvvm;
using ReactiveUI;
using System.Reactive;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PremiumBlocker : GalnovikPageBase
    {
        public PremiumBlocker()
        {
            // Builds the elements declared in the paired XAML, so named elements are only usable
            // after this call.
            InitializeComponent();
        }
    }
}
