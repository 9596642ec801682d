/*
 * Lifecycle wiring for a video playback page. The constructor builds the view model, hooks the
 * volume slider and sets default handler colors. OnAppearing only registers a handler for the
 * game-info protocol code in PlaybackPageCoupler.SongMap. When that handler runs, it requests song
 * data and waits for the head unit to be ready, then either starts playback with device colors or
 * navigates back. It also hooks the countdown to stream guide audio. OnDisappearing and
 * OnBeforeNavigatedAway cancel token sources, and the second also disposes the shared audio
 * player.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galnovik;
using Galnovik.Api.Client;
using Galnovik.Api.Models;
using Galnovik.Common.SongModel.Song;
using Galnovik.Services.Gameplay;
using velreza.Controls;
using velreza.ViewModels;
using Plugin.SimpleAudioPlayer;
using Prism.Navigation;
using Serilog;
using Serilog.Context;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Color = System.Drawing.Color;
using UnitColors = velreza.Enums.UnitColors;
using static velreza.Converters.DataConverter;
using ConnectionStatus = Galnovik.Api.Models.ConnectionStatus;
using KeyElement = Galnovik.Common.SongModel.Song.KeyElement;
using Note = Galnovik.Common.SongModel.Song.Note;


namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_GO_Video : TopBarPageBase
    {
        public Playback_GO_Video()
        {
            ViewModel = new Playback_GO_VideoViewModel();
            InitializeComponent();
            ViewModel.IsContentTransitioning = false;
            VolumeSlider.ValueChanged += VolumeSlider_ValueChanged;
            
            // These are the five defaults; once the head unit is ready, OnAppearing overwrites
            // each index 0 to 4 from Data.Colors.
            HandlerColors = new Color[] {Color.Red, Color.OrangeRed, Color.Yellow,
                Color.FromArgb(255, 115, 202, 0), Color.Navy};
        }

        private void VolumeSlider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // The comparison is exact, so the icon is white only at precisely 0.5, the volume the
            // player is later given; 0.49 or 0.51 tints it purple.
            VolumeImage.TintColor = e.NewValue == .5 ? Color.White : velreza.Helpers.UnitColors.Purple.ToFormsColor();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The null-conditional makes this a no-op if the event token source was never created.
            _eventThreadCancellationToken?.Cancel();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // SongGuid is replaced by the value LobbyInfo maps it to; the guard below checks the
            // _songGuid field, not this property.
            SongGuid = LobbyInfo[SongGuid];
            using (LogContext.PushProperty("Method", $"{nameof(Playback_GO_Video)}.{nameof(OnAppearing)}()"))
            {
                if (!string.IsNullOrWhiteSpace(_songGuid))
                {
                    // Nothing plays here. The lambda runs only when the coupler dispatches
                    // AS_GameInfo.
                    PlaybackPageCoupler.SongMap.Add((int)BluetoothProtocol.AS_GameInfo, () =>
                    {
                        using (LogContext.PushProperty("Method", $"{nameof(Playback_GO_Video)}.{nameof(PlaybackPageCoupler.SongMap)}.{nameof(BluetoothProtocol.AS_GameInfo)}"))
                        {
                            // Both requests are fire-and-forget, so they may finish in either
                            // order; readiness is judged by polling Status below, not by their
                            // results.
                            Task.Run(async () => await HeadUnit.SendRequestAsync(new SongMomentsRequest(_songGuid)));
                            Task.Run(async () => await HeadUnit.SendRequestAsync(new UnitConfigurationRequest(_songGuid, GoLevel.Easy)));

                            // This blocks the handler's thread until Status is Ready or the 50000
                            // timeout argument runs out; false means it timed out.
                            var successful = HeadUnit.WaitForPredicateValue(50000, () =>
                                HeadUnit.Status == Galnovik.Common.Consts.DeviceStatus.Ready);

                            if (successful)
                            {
                                LiteBlu.SubscribeToEvents(CharacteristicReceivedEvent);
                                PlaybackPageCoupler.QueueNextSongFileOrNull(_songGuid);
                                // Colour channels scale from 0–1 to 0–255 and are truncated, with
                                // alpha fixed at 255; an R of 0.5 gives (int)127.5 = 127.
                                HandlerColors[0] = Color.FromArgb(255, (int)(Data.Colors[0].R * 255), (int)(Data.Colors[0].G * 255), (int)(Data.Colors[0].B * 255));
                                HandlerColors[1] = Color.FromArgb(255, (int)(Data.Colors[1].R * 255), (int)(Data.Colors[1].G * 255), (int)(Data.Colors[1].B * 255));
                                HandlerColors[2] = Color.FromArgb(255, (int)(Data.Colors[2].R * 255), (int)(Data.Colors[2].G * 255), (int)(Data.Colors[2].B * 255));
                                HandlerColors[3] = Color.FromArgb(255, (int)(Data.Colors[3].R * 255), (int)(Data.Colors[3].G * 255), (int)(Data.Colors[3].B * 255));
                                HandlerColors[4] = Color.FromArgb(255, (int)(Data.Colors[4].R * 255), (int)(Data.Colors[4].G * 255), (int)(Data.Colors[4].B * 255));
                                // If cancellation was requested, this throws out of the handler
                                // before Start runs.
                                CancellationToken.ThrowIfCancellationRequested();
                                Start();
                            }
                            else
                            {
                                // Navigation is marshalled to the UI thread because this handler
                                // runs off it.
                                Device.BeginInvokeOnMainThread(() => NavigationService.GoBackAsync());
                            }

                            // This runs whether the unit became ready or not.
                            SubscribeToEvents(_eventThreadCancellationToken.Token);

                            if (HelperMethods.GameSettingsOrNull.TvModeEnabled)
                                ViewModel.TvModeMessage = "You're a TVLITE!";
                            
                            ViewModel.SongName = "No Song Playing";
                            // First throws if LobbyInfo is empty.
                            SongGuid = LobbyInfo.First().Key;

                            // Each countdown completion streams the guide track for SongGuid and
                            // plays it at 0.5. It then looks up the displayed name through
                            // _songGuid.
                            ViewModel.CountdownDoneCommand.Subscribe(async done =>
                            {
                                CancellationToken.ThrowIfCancellationRequested();

                                var player = CrossSimpleAudioPlayer.Current;
                                player.Source = await HelperMethods.StreamingAudio.GetStreamAsync(SongGuid, Galnovik.Api.Client.SongType.Guide);
                                player.Volume = .5;
                                player.Play();

                                ViewModel.SongName = DbManager.Songs.FindById(_songGuid).SongName;
                            });
                        }
                    });
                }
            }
        }

        protected override void OnBeforeNavigatedAway()
        {
            base.OnBeforeNavigatedAway();
            CrossSimpleAudioPlayer.Current.Dispose();
            _cancellationTokenSource.Cancel();
        }
    }
}
