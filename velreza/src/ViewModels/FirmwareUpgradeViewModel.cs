/*
 * Drives a firmware update screen. On construction, a background task reads the head unit's
 * installed version and then the server's version, and sends failures either to the base
 * disconnect handler or to an internet-error popup. UpdateCommand runs Update, which pushes
 * percent progress through a subject into two derived bindable properties and, on success,
 * disconnects and goes to device selection. GoBack cancels the token source that Update created,
 * then disconnects and leaves the page. A static flag stops a second popup from opening while one
 * is still up.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using velreza.Infrastructure;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace velreza.ViewModels
{
    public class FirmwareUpgradeViewModel : TopBarViewModelBase
    {
        readonly ObservableAsPropertyHelper<bool> isUpdating;
        readonly ObservableAsPropertyHelper<string> progressPercentText;
        readonly ObservableAsPropertyHelper<float> progressRatio;
        /// <summary>
        /// Fed by the Progress&lt;int&gt; callback in Update; both progress properties are derived
        /// from it.
        /// </summary>
        readonly Subject<int> progressPercent = new Subject<int>();
        IBluetoothService headUnitService;
        CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Static, so the guard covers every instance of this view model, not just this one.
        /// </summary>
        static bool showingFailPrompt;

        private string internetPopupTitle = "Internet Connection";
        private string internetPopupMessage = "Error updating your firmware, please check your internet connection and try again.";

        public FirmwareUpgradeViewModel(INavigationService navigation, IBluetoothService headUnitService) : base(
            navigation)
        {
            UpdateCommand = ReactiveCommand.CreateFromTask(Update);

            BackCommand = ReactiveCommand.CreateFromTask(async () => {
                await GoBack();
            });

            this.headUnitService = headUnitService;

            // IsUpdating is true only while UpdateCommand is running Update.
            isUpdating = UpdateCommand.IsExecuting.ToProperty(this, x => x.IsUpdating, initialValue: false);

            // Repeated percentages are dropped, and StartWith shows "0%" before any report; a
            // report of 42 becomes "42%".
            progressPercentText = progressPercent.DistinctUntilChanged()
                .Select(x => string.Format("{0}%", x))
                .StartWith(new[] {"0%"})
                .ToProperty(this, x => x.ProgressPercentText, false);

            // Same source scaled to 0..1 for a progress bar; 42 becomes 0.42.
            progressRatio = progressPercent.DistinctUntilChanged()
                .Select(x => x / (float)100)
                .ToProperty(this, x => x.ProgressRatio, false);

            // Not awaited, so construction returns at once. The server version is fetched only
            // after the local version succeeds.
            _ = Task.Run(async () => {
                var localFirmwareVersion = await headUnitService.HeadUnitTransport.GetLocalVersion();

                if (localFirmwareVersion.State != DeviceResponse.States.Success)
                {
                    OnDeviceDisconnect();
                    return;
                }

                CurrentVersion = localFirmwareVersion.Info.GetDisplayString();

                var serverVersion = await headUnitService.HeadUnitTransport.GetServerVersion();

                // ResponseFailure is handled as a lost device link, while RequestFailure is
                // handled as a network problem and only shows the popup.
                if (serverVersion.State == DeviceResponse.States.ResponseFailure)
                {
                    OnDeviceDisconnect();
                    return;
                }
                
                if (serverVersion.State == DeviceResponse.States.RequestFailure)
                {
                    ShowPopup(internetPopupTitle, internetPopupMessage);
                    return;
                }
                
                NewVersion = serverVersion.Info.GetDisplayString();
                // Passes the raw version strings, not the prefixed values from the public getters.
                Analytics.AnalyticsClient.FirmwareUpdatePrompted(currentVersion, newVersion);
            });
        }

        public bool IsUpdating => isUpdating.Value;
        public string ProgressPercentText => progressPercentText.Value;
        public float ProgressRatio => progressRatio.Value;
        public override bool HasCenterLogo => true;

        private bool hasBackButton = true;
        public bool HasBackButton
        {
            get => hasBackButton;
            set => this.RaiseAndSetIfChanged(ref hasBackButton, value);
        }

        private string currentVersion = string.Empty;
        public string CurrentVersion
        {
            // The getter adds a label, but the setter stores the raw value, so change detection
            // compares the unlabelled strings.
            get { return "Current: " + currentVersion; }
            set { this.RaiseAndSetIfChanged(ref currentVersion, value); }
        }

        private string newVersion = string.Empty;
        public string NewVersion
        {
            get { return "New: " + newVersion; }
            set { this.RaiseAndSetIfChanged(ref newVersion, value); }
        }

        public ReactiveCommand<Unit, Unit> UpdateCommand { get; private set; }

        public async Task Update()
        {
            // Each run gets a fresh source, and GoBack cancels whichever one is current.
            cancellationTokenSource = new CancellationTokenSource();

            if (cancellationTokenSource.IsCancellationRequested)
                return;

            Analytics.AnalyticsClient.FirmwareUpdateStarted(currentVersion, newVersion);
            
            var progress = new Progress<int>(x => {
                progressPercent.OnNext(x);
            });

            DeviceResponse response = default;
            try
            {
                // Progress<int> posts callbacks to the context captured when it was created, so
                // updates to the subject follow that context.
                response = await headUnitService.HeadUnitTransport.UpdateFirmware(progress, cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                // Any thrown exception becomes a RequestFailure, so the user sees the internet
                // popup rather than the Bluetooth one.
                Log.Error(e, e.Message);
                response = new DeviceResponse(DeviceResponse.States.RequestFailure);
            }
            
            // If the user went back during the update, GoBack has already disconnected and
            // navigated, so no failure handling or navigation happens here.
            if (cancellationTokenSource.IsCancellationRequested)
                return;

            if (response.State != DeviceResponse.States.Success)
            {
                Analytics.AnalyticsClient.FirmwareUpdateFailed(currentVersion, newVersion, response.State == DeviceResponse.States.ResponseFailure);
                if (response.State == DeviceResponse.States.ResponseFailure)
                {
                    ShowPopup("Bluetooth Error", "Connection failed, please try again.");
                    await NavigateAsync("DeviceSelect");
                }
                else
                {
                    ShowPopup(internetPopupTitle, internetPopupMessage);
                }
                
                return;
            }
            
            Analytics.AnalyticsClient.FirmwareUpdateCompleted(currentVersion, newVersion);
            // Disconnects before navigating so that device selection starts without a live link.
            headUnitService.HeadUnitTransport.Disconnect();
            await NavigateAsync("DeviceSelect");
        }

        public async Task GoBack(INavigationParameters aNavigationParams = null)
        {
            // Null-conditional because the user can go back before any update has started.
            cancellationTokenSource?.Cancel();
            Analytics.AnalyticsClient.FirmwareUpdateCancelled(currentVersion, newVersion);
            headUnitService.HeadUnitTransport.Disconnect();
            await base.GoBack();
        }

        /// <summary>
        /// async void, so callers continue at once. The flag is cleared only after the user
        /// dismisses the alert.
        /// </summary>
        async void ShowPopup(string title, string message)
        {
            if(showingFailPrompt)
                return;
            
            showingFailPrompt = true;

            // Marshalled to the main thread because this is also called from the background task
            // started in the constructor.
            await Xamarin.Forms.Device.InvokeOnMainThreadAsync(async () =>
                {
                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(
                        title, 
                        message, 
                        "OK");
                }
            );
            
            showingFailPrompt = false;
        }
    }
}
