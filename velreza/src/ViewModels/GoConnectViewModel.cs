/*
 * Guides the user through pairing a left and then a right wrist sensor, with optional
 * strap-insertion steps in between. CurrentLayout drives the flow: each change rewrites the header
 * and subtitle, and on a connect step it asks the transport to connect any already-scanned sensor
 * of that side. DeviceFound does the same for sensors that appear later. OnNavigatedTo subscribes
 * to the transport's per-side connection signals and starts scanning. A confirmed connection flows
 * through OnConnected into Continue, which picks the next step, the firmware screen or going back.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using velreza.Analytics;
using velreza.Infrastructure;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;

namespace velreza.ViewModels
{
    public class GOConnectViewModel : TopBarViewModelBase
    {
        /// <summary>
        /// Steps of the pairing flow; None is the field's default before the constructor picks the
        /// first step, and neither the layout subscription nor Continue handles it.
        /// </summary>
        public enum Layout
        {
            None,
            ConnectLeft,
            InsertLeft,
            ConnectRight,
            InsertRight
        }
        
        private readonly IBluetoothService                   headUnitService;
        private          IUserService                        userService;
        private          bool                                goBackAndDisconnect;
        private          Layout                              currentLayout;
        private          bool                                leftSuccess;
        private          bool                                rightSuccess;
        /// <summary>
        /// Set by Connect and cleared in OnConnected; while true, further Connect calls are
        /// ignored, so only one sensor connection is in flight.
        /// </summary>
        private          bool                                attemptingConnection;
        /// <summary>
        /// Keeps OnConnected from running twice at once when both side signals fire close together;
        /// guarded by onDeviceReadyRunningLock.
        /// </summary>
        private          bool                                onDeviceReadyRunning;
        private readonly object                              onDeviceReadyRunningLock = new object();
        private          object                              goBackLock               = new object();
        /// <summary>
        /// Set once by GoBack so the base navigation runs at most once per instance.
        /// </summary>
        private          bool                                hasGoneBack;
        private          string                              headerText               = string.Empty;
        private          string                              subtitleText             = string.Empty;
        private          System.Collections.Generic.List<IDisposable> disposables = new System.Collections.Generic.List<IDisposable>();

        public GOConnectViewModel(
            INavigationService   navigationService,
            IUserService         userService,
            IBluetoothService    headUnitService) : base(navigationService)
        {
            this.userService     = userService;
            this.headUnitService = headUnitService;

            BackCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await GoBack();
            });

            // The bool command parameter is passed to Continue as skipDelay.
            ContinueCommand = ReactiveCommand.CreateFromTask<bool>(Continue);

            // WhenAnyValue emits the current value on subscription, so this must be set up before
            // the constructor's CurrentLayout assignment below for the first step to get its texts
            // and connection attempt; the initial None matches no case.
            this.WhenAnyValue(x => x.CurrentLayout).Subscribe(x =>
            {
                switch (x)
                {
                    case Layout.ConnectLeft:
                        HeaderText   = "Connect LB Go (L)";
                        SubtitleText = "Press the button on the LEFT sensor to connect.";
                        // Locks the shared scanned list while enumerating; OnConnected takes the
                        // same lock to remove entries. Because Connect ignores calls while an
                        // attempt is pending, if two left sensors are listed only the first is
                        // tried.
                        lock (DeviceList)
                        foreach (IGalnovikGO go in DeviceList)
                        {
                            if (go.Left)
                            {
                                Connect(go);
                            }
                        }

                        break;

                    case Layout.InsertLeft:
                        HeaderText   = "Insert into Wrist Strap (L)";
                        SubtitleText = "Slide the LEFT sensor into the pocket and secure the strap on your left wrist.";
                        break;

                    case Layout.ConnectRight:
                        HeaderText   = "Connect LB Go (R)";
                        SubtitleText = "Press the button on the RIGHT sensor to connect.";
                        lock (DeviceList)
                        foreach (IGalnovikGO go in DeviceList)
                        {
                            if (go.Right)
                            {
                                Connect(go);
                            }
                        }

                        break;

                    case Layout.InsertRight:
                        HeaderText   = "Insert into Wrist Strap (R)";
                        SubtitleText = "Slide the RIGHT sensor into the pocket and secure the strap on your right wrist.";
                        break;
                }
            });
            // Handles sensors scanned after a step was entered; attached before the first layout
            // is set.
            DeviceList.CollectionChanged += DeviceFound;

            // If a left sensor is already connected, the flow starts at the right connect step.
            if (headUnitService.GOTransport.ConnectedLeft != null)
            {
				CurrentLayout = Layout.ConnectRight;
            }
            else
            {
				CurrentLayout = Layout.ConnectLeft;	
            }
        }

        /// <summary>
        /// Connects a newly added sensor only when its side matches the current connect step. For
        /// example, a right sensor found during InsertLeft is ignored here but is picked up by the
        /// layout subscription once ConnectRight is entered, while it is still in DeviceList.
        /// </summary>
        private void DeviceFound(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (IGalnovikGO go in e.NewItems)
                {
                    if (go.Left == true && CurrentLayout == Layout.ConnectLeft)
                    {
                        Connect(go);
                    }
                    else if (go.Right == true && CurrentLayout == Layout.ConnectRight)
                    {
                        Connect(go);
                    }
                }
            }
        }

        public override bool HasBackButton => true;

        /// <summary>
        /// The transport's own scanned-sensor collection, exposed directly, so additions by the
        /// scanner raise DeviceFound.
        /// </summary>
        public ObservableCollection<IGalnovikGO> DeviceList => this.headUnitService.GOTransport.ScannedDevices;

        public Layout CurrentLayout
        {
            get => currentLayout;
            set => this.RaiseAndSetIfChanged(ref currentLayout, value);
        }

        public bool LeftSuccess
        {
            get => leftSuccess;
            set => this.RaiseAndSetIfChanged(ref leftSuccess, value);
        }
        
        public bool RightSuccess
        {
            get => rightSuccess;
            set => this.RaiseAndSetIfChanged(ref rightSuccess, value);
        }

        public string HeaderText
        {
            get => headerText;
            set => this.RaiseAndSetIfChanged(ref headerText, value);
        }

        public string SubtitleText
        {
            get => subtitleText;
            set => this.RaiseAndSetIfChanged(ref subtitleText, value);
        }

        public bool AttemptingConnection
        {
            get => attemptingConnection;
            set => this.RaiseAndSetIfChanged(ref attemptingConnection, value);
        }

        /// <summary>
        /// No backing field: the value lives in user preferences, so the change notification is
        /// raised by hand.
        /// </summary>
        public bool HideLBGoExplainer
        {
            get => userService.Preferences.HideLBGoExplainer;
            set
            {
                userService.Preferences.HideLBGoExplainer = value;
                this.RaisePropertyChanged();
            }
        }

        public ReactiveCommand<bool, Unit> ContinueCommand { get; set; }
        
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Only sides not yet connected are watched; each signal carries a bool, and the
            // connected sensor is read back from the transport.
            if (headUnitService.GOTransport.ConnectedLeft == null)
            {
                disposables.Add(headUnitService.GOTransport.OnConnected('L').Subscribe(connected =>
                {
                    if (connected)
                    {
                        OnConnected(this, headUnitService.GOTransport.ConnectedLeft);
                    }
                }));
            }

            if (headUnitService.GOTransport.ConnectedRight == null)
            {
                disposables.Add(headUnitService.GOTransport.OnConnected('R').Subscribe(connected =>
                {
                    if (connected)
                    {
                        OnConnected(this, headUnitService.GOTransport.ConnectedRight);
                    }
                }));
            }

            headUnitService.GOTransport.StartScan();
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            headUnitService.GOTransport.StopScan();
            // Detached here to match the constructor's attachment, since DeviceList belongs to the
            // transport rather than this view model.
            DeviceList.CollectionChanged -= DeviceFound;

            foreach (IDisposable disposable in disposables)
            {
                disposable.Dispose();
            }
            
            GalnovikViewModelBase.Reconnecting = false;

            base.OnNavigatedFrom(parameters);
        }

        /// <summary>
        /// Starts at most one connection attempt: it returns at once while AttemptingConnection is
        /// set, which only OnConnected clears.
        /// </summary>
        public void Connect(IGalnovikGO target)
        {
            if (AttemptingConnection == true) return;
            
            AttemptingConnection = true;
            headUnitService.GOTransport.Connect(target);
        }

        /// <summary>
        /// The lock makes the check-and-set of onDeviceReadyRunning atomic, so a concurrent second
        /// call returns early. The connected sensor is then reported and removed from DeviceList so
        /// it is not offered again. Finally the attempt flags are cleared and Continue is queued on
        /// the main thread, where it changes layout and UI properties.
        /// </summary>
        private void OnConnected(object a, IGalnovikGO newConnection)
        {
            lock (onDeviceReadyRunningLock)
            {
                if (onDeviceReadyRunning) return;

                onDeviceReadyRunning = true;
            }

            AnalyticsClient.GOConnected(newConnection.LabelID, newConnection.Chirality, newConnection.SoftwareVersion);

            if (goBackAndDisconnect) return;

            lock (DeviceList)
                DeviceList.Remove(newConnection);
            AttemptingConnection = false;
            onDeviceReadyRunning = false;

            MainThread.BeginInvokeOnMainThread(async () => await Continue());
        }

        /// <summary>
        /// Advances one step from the layout captured on entry, so changes during the awaits below
        /// do not redirect this call. With the explainer hidden, ConnectLeft shows success and
        /// waits a second. It then goes back if the right sensor is already connected, or else sets
        /// ConnectRight, which triggers a right-side connection. With the explainer shown,
        /// ConnectLeft moves to InsertLeft and waits for ContinueCommand.
        /// </summary>
        private async Task Continue(bool skipDelay = false)
        {
            Layout currentLayout = CurrentLayout;

            switch (currentLayout)
            {
                case Layout.ConnectLeft:
                    LeftSuccess = true;
                    await Task.Delay(1000);

                    if (HideLBGoExplainer)
                    {
                        if (this.headUnitService.GOTransport.ConnectedRight != null)
                        {
                            await GoBack();   
                        }
                        else
                        {
                            CurrentLayout = Layout.ConnectRight;
                        }
                    }
                    else
                    {
						CurrentLayout = Layout.InsertLeft;	
                    }
                    
                    break;
                
                case Layout.InsertLeft:
                    if (this.headUnitService.GOTransport.ConnectedRight != null)
                    {
                        await GoBack();
                    }
                    else
                    {
						CurrentLayout = Layout.ConnectRight;
                    }
                    
                    break;
                
                case Layout.ConnectRight:
                    RightSuccess = true;
                    await Task.Delay(1000);
                    
                    // Once the right sensor connects, either sensor reporting outdated firmware
                    // sends the user to the upgrade screen unless they chose to ignore firmware;
                    // the break skips the explainer and back steps.
                    if ((this.headUnitService.GOTransport?.ConnectedLeft != null && await this.headUnitService.GOTransport.ConnectedLeft.NeedsUpdate()) ||
                        (this.headUnitService.GOTransport?.ConnectedRight != null && await this.headUnitService.GOTransport.ConnectedRight.NeedsUpdate()))
                    {
                        if (!userService.Preferences.GOIgnoreFirmware)
                        {
                            await NavigateAsync("GOFirmwareUpgrade");
                            break;
                        }
                    }

                    if (HideLBGoExplainer)
                    {
                        await GoBack();
                    }
                    else
                    {
						CurrentLayout = Layout.InsertRight;	
                    }
                    
                    break;
                
                case Layout.InsertRight:
                    await GoBack();
                    break;
            }
        }

        /// <summary>
        /// Back can be requested by BackCommand and by several Continue branches; the lock and
        /// hasGoneBack let only the first call navigate, and later calls get a completed task.
        /// </summary>
        public override Task GoBack(INavigationParameters aNavigationParams = null)
        {
            lock (goBackLock)
            {
                if (hasGoneBack) return Task.CompletedTask;

                hasGoneBack = true;
            }

            return base.GoBack(aNavigationParams);
        }
    }
}
