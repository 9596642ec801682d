/*
 * Code-behind for a XAML page built on TopBarPageBase, whose constructor only loads its compiled
 * layout.
 */
using Galnovik.Services.User;
using ReactiveUI;
using System.Reactive;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommunityChallengeHistory : Controls.TopBarPageBase
    {
        public CommunityChallengeHistory()
        {
            // Builds the controls declared in the XAML; named elements are unset until this call
            // runs.
            InitializeComponent();

        }
    }
}
