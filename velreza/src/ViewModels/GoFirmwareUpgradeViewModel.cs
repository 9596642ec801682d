/*
 * Offers and runs a firmware update for the connected left and right wrist sensors. The
 * constructor derives the displayed current version from the connected sensors and the new one
 * from the server, and reports the prompt. UpdateCommand starts Update on the first press and goes
 * back on later presses. Update flashes the left sensor, then the right, mirroring progress into
 * ProgressLeft and ProgressRight and merging both results into one status. Unless the user
 * cancelled, it reports that status and shows an error popup on failure. GoBack cancels any
 * running update, disconnects both sensors and leaves the screen.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using velreza.Analytics;
using velreza.Infrastructure;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.HeadUnit.Firmware;
using Plugin.BluetoothLE;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class GOFirmwareUpgradeViewModel : TopBarViewModelBase
    {
        private IBluetoothService              headUnitService;
        private CancellationTokenSource        cancellationTokenSource;
        private readonly ObservableAsPropertyHelper<bool> isUpdating;
        private          bool                  updating;
        private          int                   progressLeft;
        private          int                   progressRight;
        private          string                currentVersion           = string.Empty;
        private          string                newVersion               = string.Empty;
        private          string                continueText             = "OK";
        private          string                titleText                = "Galnovik Go\nFirmware Update\nAvailable";
        private          string                bottomText               = string.Empty;
        /// <summary>
        /// Static, so across all instances only one failure alert is shown at a time.
        /// </summary>
        private          static bool           showingFailPrompt;
        private          string                internetPopupTitle   = "Internet Connection";
        private          string                internetPopupMessage = "Error updating your firmware, please check your internet connection and try again.";

        public GOFirmwareUpgradeViewModel(INavigationService navigation, IBluetoothService headUnitService) : base(navigation)
        {
            UpdateCommand = ReactiveCommand.CreateFromTask(CTAButton);

            this.headUnitService = headUnitService;

            // IsUpdating is true only while UpdateCommand is running; Updating stays true from
            // the start of the update until the user goes back.
            this.isUpdating = UpdateCommand.IsExecuting.ToProperty(this, x => x.IsUpdating, initialValue: false);
            // When both sensors are connected, the lower version is shown: left's is replaced by
            // right's when left's is greater. For example, left 2.1 and right 1.9 display 1.9,
            // while equal versions keep left's.
            DeviceFirmwareVersion leftVersion  = null;
            if (headUnitService.GOTransport?.ConnectedLeft != null)
            {
                leftVersion = headUnitService.GOTransport.ConnectedLeft.ParsedVersion;
            }

            if (headUnitService.GOTransport?.ConnectedRight != null && leftVersion > headUnitService.GOTransport.ConnectedRight.ParsedVersion)
            {
                leftVersion = headUnitService.GOTransport.ConnectedRight.ParsedVersion;
            }

            // The setters store the bare version; the getters add the Current:/New: prefix, while
            // analytics read the bare fields.
            CurrentVersion = leftVersion?.GetDisplayString() ?? "--";
            NewVersion = headUnitService.GOTransport.ServerVersion.GetDisplayString();

            AnalyticsClient.FirmwareUpdatePrompted(currentVersion, newVersion, "GO");
        }

        public bool IsUpdating => this.isUpdating.Value;

        public override bool HasCenterLogo => true;
        
        public override bool HasBackButton => true;

        public string CurrentVersion
        {
            get => $"Current: {currentVersion}";
            set => this.RaiseAndSetIfChanged(ref currentVersion, value);
        }

        public string NewVersion
        {
            get => $"New: {newVersion}";
            set => this.RaiseAndSetIfChanged(ref newVersion, value);
        }

        public string ContinueText
        {
            get => continueText;
            set => this.RaiseAndSetIfChanged(ref continueText, value);
        }

        public string TitleText
        {
            get => titleText;
            set => this.RaiseAndSetIfChanged(ref titleText, value);
        }

        public bool Updating
        {
            get => updating;
            set => this.RaiseAndSetIfChanged(ref updating, value);
        }

        public string BottomText
        {
            get => bottomText;
            set => this.RaiseAndSetIfChanged(ref bottomText, value);
        }

        public int ProgressLeft
        {
            get => progressLeft;
            set => this.RaiseAndSetIfChanged(ref progressLeft, value);
        }

        public int ProgressRight
        {
            get => progressRight;
            set => this.RaiseAndSetIfChanged(ref progressRight, value);
        }

        public ReactiveCommand<Unit, Unit> UpdateCommand { get; private set; }

        /// <summary>
        /// Update is discarded rather than awaited, so the command completes at once while the
        /// update runs. Because Update sets Updating first, the next press goes to GoBack, which
        /// cancels it.
        /// </summary>
        public async Task CTAButton()
        {
            if (!Updating)
            {
                _ = Update();
            }
            else
            {
                await GoBack();
            }
        }

        /// <summary>
        /// Updating is set before any await, so CTAButton's next press acts as cancel. A fresh
        /// token source is created for each run and is cancelled by GoBack.
        /// </summary>
        public async Task Update()
        {
            Updating       = true;
            cancellationTokenSource = new CancellationTokenSource();
            if (cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            ContinueText = "Cancel";
            TitleText    = "Updating Firmware";
            BottomText   = "Updating left sensor...";

            AnalyticsClient.FirmwareUpdateStarted(currentVersion, newVersion, "GO");

            DeviceResponse status = null;

            try
            {
                // A left sensor that is missing or already current is skipped, with its bar set to
                // 100.
                if (this.headUnitService.GOTransport.ConnectedLeft != null && await this.headUnitService.GOTransport.ConnectedLeft.NeedsUpdate())
                {
                    status = await this.headUnitService.GOTransport.UpdateFirmware(this.headUnitService.GOTransport.ConnectedLeft,
                                                                                   new Progress<int>((x) => ProgressLeft = x),
                                                                                   cancellationTokenSource.Token,
                                                                                   true);   
                }
                else
                {
                    ProgressLeft = 100;
                }

                BottomText = "Updating right sensor...";

                // status keeps a failure on the left side; otherwise it takes the right sensor's
                // result when it was updated.
                if (await this.headUnitService.GOTransport.ConnectedRight.NeedsUpdate())
                {
                    DeviceResponse rightStatus = await this.headUnitService.GOTransport.UpdateFirmware(this.headUnitService.GOTransport.ConnectedRight,
                                                                                   new Progress<int>((x) => ProgressRight = x),
                                                                                   cancellationTokenSource.Token,
                                                                                   true);   
                    // For example, if the left update returns a failure and the right succeeds,
                    // the left failure is kept. If the left was skipped (status null) and the
                    // right fails, the right failure is used.
                    if (status == null || status.State == DeviceResponse.States.Success)
                    {
                        status = rightStatus;
                    }
                }
                else
                {
                    ProgressRight = 100;
                }

                BottomText = "Sensors Successfully Updated!";
                ContinueText = "OK";
            }
            catch (BleException e)
            {
                // Bluetooth-level exceptions map to GATT_Error, which later sends the user to
                // device selection; any other exception maps to AssetTransferError and the
                // internet popup.
                Log.Error(e, e.Message);
                status = new DeviceResponse(DeviceResponse.States.GATT_Error);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                status = new DeviceResponse(DeviceResponse.States.AssetTransferError);
            }

            // A run cancelled through GoBack reports nothing and shows no popup. A run where
            // neither sensor needed an update leaves status null and counts as completed.
            if (!cancellationTokenSource.IsCancellationRequested)
            {
                if (status != null && status.State != DeviceResponse.States.Success)
                {
                    AnalyticsClient.FirmwareUpdateFailed(currentVersion, newVersion, status.State == DeviceResponse.States.GATT_Error, "GO");
                    if (status.State == DeviceResponse.States.GATT_Error)
                    {
                        ShowPopup("Bluetooth Error", "Connection failed, please try again.");
                        await NavigateAsync("DeviceSelect");
                    }
                    else
                    {
                        ShowPopup(internetPopupTitle, internetPopupMessage);
                    }
                }
                else
                {
                    AnalyticsClient.FirmwareUpdateCompleted(currentVersion, newVersion, "GO");
                }
            }
        }

        /// <summary>
        /// Cancels the token if an update was started, and reports a cancellation event whether or
        /// not one ran. It then disconnects both sensors and navigates back; Updating is cleared
        /// only after navigation finishes.
        /// </summary>
        public override async Task GoBack(INavigationParameters aNavigationParams = null)
        {
            cancellationTokenSource?.Cancel();
            AnalyticsClient.FirmwareUpdateCancelled(currentVersion, newVersion, "GO");

            this.headUnitService.GOTransport?.ConnectedLeft?.Disconnect();
            this.headUnitService.GOTransport?.ConnectedRight?.Disconnect();
            
            await base.GoBack();

            Updating = false;
        }

        /// <summary>
        /// Declared async void, so callers do not wait for the user. The static flag drops any
        /// popup requested while another is open and is cleared once the main-thread alert is
        /// dismissed.
        /// </summary>
        private async void ShowPopup(string title, string message)
        {
            if (!showingFailPrompt)
            {
                showingFailPrompt = true;
                await Xamarin.Forms.Device.InvokeOnMainThreadAsync(async () =>
                                                     {
                                                         await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(title, message, "OK");
                                                     });
                showingFailPrompt = false;
            }
        }
    }
}
