/*
 * Code-behind for a page whose layout is defined in paired XAML, compiled at build time; it adds
 * no logic of its own.
 */
namespace velreza.Views
{
    using System.Reactive;
    using Galnovik.XamarinForms.Converters;
    using velreza.ViewModels;
    using ReactiveUI;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditProfilePicture : Controls.TopBarPageBase
    {
        public EditProfilePicture()
        {
            // Builds the element tree from the XAML; any named elements are null until this call
            // runs.
            this.InitializeComponent();
        }
    }
}
