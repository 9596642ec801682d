/*
 * Builds the page and shows the image held in the static PersonalProgressViewModel.ImageStream in
 * socialImage, copying it to a byte array first.
 */
using Galnovik;
using Galnovik.Services.User;
using Prism.Ioc;
using System.IO;
using velreza.Controls;
using velreza.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PersonalProgress : TopBarPageBase
    {
        public PersonalProgress() : base()
        {
            InitializeComponent();

            var userService = ContainerLocator.Container.Resolve<IUserService>();
            Stream stream = PersonalProgressViewModel.ImageStream;
            byte[] imageBytes = stream.ToByteArray();
            
            // Each call of the lambda wraps the captured bytes in a new MemoryStream, so every
            // read starts at position zero.
            socialImage.Source = ImageSource.FromStream( () => new MemoryStream(imageBytes));
        }
    }
}
