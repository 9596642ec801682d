/*
 * View model for a screen where the user replaces, crops or removes their profile picture and then
 * saves or discards the change. A new picture comes from CropService: on iOS the crop happens on a
 * separate page and the result is picked up in OnNavigatedTo when this screen is shown again,
 * while on Android CropAndroid reports the cropped file through a callback. The changesMade and
 * remove flags, along with the static handledCrop, record what is pending. AcceptChanges reads
 * those flags to choose which bytes to upload, stores the returned address on the current user,
 * then navigates away.
 */
using System;
using System.IO;
using System.Net;
using System.Reactive;
using System.Threading.Tasks;
using velreza.Infrastructure;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class EditProfilePictureViewModel : TopBarViewModelBase
    {
        readonly IUserService userService;

        public static bool questionnaireSkipPopup1Seen;
        public static bool questionnaireSkipPopup2Seen;

        public override string Title
        {
            get { return "EDIT PROFILE"; }
        }

        public override bool HasBackButton
        {
            get { return true; }
        }

        ImageSource profilePic;

        public ImageSource ProfilePic
        {
            get { return profilePic; }
            set { this.RaiseAndSetIfChanged(ref profilePic, value); }
        }

        // The cropped image already applied to a screen, so it is not applied a second time.
        static byte[] handledCrop;

        bool changesMade;

        public bool ChangesMade
        {
            get { return changesMade; }
            set { this.RaiseAndSetIfChanged(ref changesMade, value); }
        }

        public ReactiveCommand<Unit, Unit> SelectNewPhotoCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> TakeNewPhotoCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> RemovePhotoCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> AcceptChangesCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> DiscardChangesCommand { get; private set; }

        public EditProfilePictureViewModel(INavigationService _navigation, IUserService userService) : base(_navigation)
        {
            this.userService = userService;

            SelectNewPhotoCommand = ReactiveCommand.CreateFromTask(SelectNewPhoto);
            TakeNewPhotoCommand = ReactiveCommand.CreateFromTask(TakeNewPhoto);
            RemovePhotoCommand = ReactiveCommand.Create(RemovePhoto);
            // The lambda calls AcceptChanges with its default empty postSubmitNav, so this command
            // always ends with GoBack.
            AcceptChangesCommand = ReactiveCommand.CreateFromTask(() => AcceptChanges());
            DiscardChangesCommand = ReactiveCommand.CreateFromTask(DiscardChanges);

            // The screen starts by showing the account's stored picture, with no pending change.
            ProfilePic = userService.Account.CurrentUser.ProfileImage;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // The != test compares array references, not contents. A new crop in a fresh array is
            // therefore applied even if its bytes match an earlier one.
            if (CropService.CroppedImage != null && CropService.CroppedImage != handledCrop)
            {
                // The factory opens a new stream over the cropped bytes each time the image is
                // loaded, so the picture can be read more than once. This runs on every arrival at
                // this screen, including the return from the iOS crop page, and only a cropped
                // image not yet applied counts as a pending change.
                handledCrop = CropService.CroppedImage;
                ProfilePic = ImageSource.FromStream(() => new MemoryStream(CropService.CroppedImage));
                ChangesMade = true;
                remove = false;
            }
        }

        async Task TakeNewPhoto()
        {
            Analytics.AnalyticsClient.EditProfilePictureButton("Take New");
            if (await CropService.TakeNewPhoto())
            {
                // On iOS nothing is applied here; the crop page sets CropService.CroppedImage, and
                // OnNavigatedTo applies it when this screen is shown again.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await NavigateAsync("CropProfilePicture");
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    // The callback shows the cropped file but records CroppedImage as handled.
                    // That stops a later OnNavigatedTo from applying the same crop again from
                    // memory.
                    CropService.CropAndroid(croppedImage => {
                        handledCrop = CropService.CroppedImage;
                        ProfilePic = ImageSource.FromFile(croppedImage);
                        ChangesMade = true;
                        remove = false;
                    });
                }
            }
        }

        async Task SelectNewPhoto()
        {
            Analytics.AnalyticsClient.EditProfilePictureButton("Select Existing");
            if (await CropService.ChooseExistingPhoto())
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await NavigateAsync("CropProfilePicture");
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    CropService.CropAndroid(croppedImage =>
                    {
						handledCrop = CropService.CroppedImage;
						ProfilePic = ImageSource.FromFile(croppedImage);
						ChangesMade = true;
						remove = false;
					});
                }
            }
        }

        /// <summary>
        /// Set by RemovePhoto and cleared by every newly applied crop, so the last action taken
        /// decides whether AcceptChanges uploads the generated image or the cropped bytes.
        /// </summary>
        bool remove;

        void RemovePhoto()
        {
            Analytics.AnalyticsClient.EditProfilePictureButton("Remove");
            ChangesMade = true;
            remove = true;

            // The value from GenerateUserImage is shown here, and AcceptChanges later downloads it
            // from that same value, so that generated picture is what gets uploaded.
            ProfilePic = userService.Account.CurrentUser.GenerateUserImage();
        }

        /// <summary>
        /// Subclasses can pass postSubmitNav to continue to another page after saving instead of
        /// returning to the previous one.
        /// </summary>
        protected async Task AcceptChanges(string postSubmitNav = "")
        {
            Analytics.AnalyticsClient.SaveDiscard(true, "EditProfilePicture");
            // If there were any changes, send it to the API
            if (ChangesMade)
            {
                string url = null;
                if (remove)
                {
                    using (WebClient wc = new WebClient())
                    {
                        try
                        {
                            url = await userService.Account.PostProfilePicture(await wc.DownloadDataTaskAsync(userService.Account.CurrentUser.GenerateUserImage()));
                        }
                        catch (WebException)
                        {
                            // The picture could not be fetched; stay on this screen so it can be tried again.
                            return;
                        }
                    }
                }
                else
                {
                    // Uploads CropService.CroppedImage even on Android, where the preview was
                    // loaded from the file given to the callback.
                    url = await userService.Account.PostProfilePicture(CropService.CroppedImage);
                }

                // A null or empty address leaves the stored picture and saved user unchanged, but
                // the navigation below still runs.
                if (!string.IsNullOrEmpty(url))
                {
                    userService.Account.CurrentUser.ProfileImage = url;
                    await userService.Account.SaveUser(userService.Account.CurrentUser);
                }
            }
            // If there was a post submit navigation, go to that.
            if (string.IsNullOrEmpty(postSubmitNav))
            {
                // Reached both when nothing changed and after a save, so Accept always leaves the
                // screen except when the download above fails.
                await GoBack();
            }
            else
            {
                await NavigateAsync(postSubmitNav);
            }
        }

        private async Task DiscardChanges()
        {
            Analytics.AnalyticsClient.SaveDiscard(false, "EditProfilePicture");
            // Discarding goes to the EditProfile page rather than back, and nothing is posted or
            // saved, so the account keeps its earlier picture.
            await NavigateAsync("EditProfile");
        }
    }
}
