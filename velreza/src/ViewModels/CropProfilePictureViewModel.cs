/*
 * Lets the user choose a crop area over a newly picked profile picture and apply it. The picture
 * is built from the raw bytes held in CropService.UncroppedFile, so those must be set before this
 * page opens, and the view binds CropRect. Accepting passes the rectangle's position and size to
 * CropService.CropIOS and goes back once that finishes.
 */
using System;
using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using velreza.Infrastructure;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class CropProfilePictureViewModel : TopBarViewModelBase
    {
        private ImageSource picture;
        private Rectangle cropRect;
        public CropProfilePictureViewModel(
            INavigationService _navigation
        ) : base(_navigation)
        {
            AcceptCropCommand = ReactiveCommand.CreateFromTask(AcceptCrop);
            // The factory makes a new stream over the same bytes on each call, so the image can be
            // loaded more than once.
            Picture = ImageSource.FromStream(() => new MemoryStream(CropService.UncroppedFile));
        }

        public override string Title => "PROFILE IMAGE";
        public override string Subtitle => "CROP PHOTO";
        public override bool HasBackButton => true;

        public ImageSource Picture
        {
            get => picture;
            set => this.RaiseAndSetIfChanged(ref picture, value);
        }

        public Rectangle CropRect
        {
            get => cropRect;
            set => this.RaiseAndSetIfChanged(ref cropRect, value);
        }

        public ReactiveCommand<Unit, Unit> AcceptCropCommand { get; private set; }

        private async Task AcceptCrop()
        {
            // The crop is awaited before going back, so the previous page reappears only after
            // cropping completes.
            await CropService.CropIOS(CropRect.X, CropRect.Y, CropRect.Width, CropRect.Height);
            await GoBack();
        }
    }
}
