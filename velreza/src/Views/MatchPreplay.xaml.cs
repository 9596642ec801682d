/*
 * Code-behind for a compiled XAML page built on TopBarPageBase, whose only work is loading its
 * markup in the constructor.
 */
using System.Reactive;
using Galnovik.XamarinForms.Components;
using Galnovik.XamarinForms.Converters;
using Galnovik.Services.Content;
using velreza.Controls;
using velreza.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MatchPreplay : TopBarPageBase
    {
        
        public MatchPreplay()
        {
            // Builds the controls declared in the XAML; any named elements stay null until this
            // call returns.
            InitializeComponent();
        }
    }
}
