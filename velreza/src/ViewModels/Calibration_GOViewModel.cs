/*
 * Plays a calibration beat from an embedded resource when the page opens and records the player's
 * position at each tap. Once ten taps are collected, it turns them into an audio delay in
 * milliseconds and stores it in the user's preferences. TapCount and DefaultsRestored are the only
 * inputs. Reactive pipelines built in the constructor derive the completion flag, the counter
 * text, the completion text and the button label from them. Restoring defaults sets the delay to
 * zero and completes calibration without saving a tap-based value. Every stop of the player is
 * posted to the main thread.
 */
using velreza.Infrastructure;
using Galnovik.Api.Models;
using Galnovik.Services.User;
using Galnovik.XamarinForms;
using Plugin.SimpleAudioPlayer;
using Prism.Ioc;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class Calibration_GOViewModel : TopBarViewModelBase
    {
        private readonly IUserService userService;
        private ISimpleAudioPlayer audioPlayer = CrossSimpleAudioPlayer.Current;
        /// <summary>
        /// Player positions at each tap, in tap order. Entries are added only while calibration is
        /// incomplete, so the list holds at most PunchesRequired entries.
        /// </summary>
        private List<double> taps = new List<double>();
        private const int PunchesRequired = 10;
        private int tapCount;
        private bool defaultsRestored;
        private ObservableAsPropertyHelper<bool> calibrationComplete;
        private ObservableAsPropertyHelper<string> tapNum;
        private ObservableAsPropertyHelper<string> completedText;
        private ObservableAsPropertyHelper<string> advanceButtonText;


        public Calibration_GOViewModel(INavigationService navigationService, IUserService userService) : base(navigationService)
        {
            this.userService = userService;
            OkCommand = ReactiveCommand.CreateFromTask(Continue);
            TapCommand = ReactiveCommand.Create(Tapped);
            RestoreDefaultCommand = ReactiveCommand.Create(RestoreDefault);

            // CombineLatest emits on every change of either input, so the tenth tap both flips the
            // flag and saves the delay. After RestoreDefault, the !defaultsRestored check blocks
            // any save. StartWith(false) gives the property a value before the first emission.
            calibrationComplete = this.WhenAnyValue(x => x.TapCount)
                .CombineLatest(this.WhenAnyValue(x => x.DefaultsRestored), (tapCount, defaultsRestored) =>
                  {
                      // Runs inside the projection, so saving the delay happens as a side effect
                      // once the count reaches PunchesRequired, unless the defaults were restored.
                      if (tapCount >= PunchesRequired && !defaultsRestored)
                      {
                          OnCalibrationComplete();
                      }
                      return tapCount >= PunchesRequired || defaultsRestored;
                  })
                .StartWith(false)
                .ToProperty(this, nameof(CalibrationComplete));
            
            // Shows progress such as "3/10".
            tapNum = this.WhenAnyValue(x => x.TapCount).Select(x => $"{x}/{PunchesRequired}").ToProperty(this, nameof(TapNum));
            
            completedText = this.WhenAnyValue(x => x.DefaultsRestored)
                .Select(x => x ? "Defaults restored" : "You're calibrated!")
                .StartWith("You're calibrated!")
                .ToProperty(this, nameof(CompletedText));

            // Both labels run OkCommand, which stops playback and navigates back. Only the label
            // differs.
            advanceButtonText = this.WhenAnyValue(x => x.CalibrationComplete).Select(x => x ? "OK" : "Cancel").ToProperty(this, nameof(AdvanceButtonText));
        }

        public override string Title => "SETTINGS";
        public override string Subtitle => "Audio Calibration";
        public override bool HasBackButton => true;

        public int TapCount
        {
            get => tapCount;
            set => this.RaiseAndSetIfChanged(ref tapCount, value);
        }
        public bool DefaultsRestored
        {
            get => defaultsRestored;
            set => this.RaiseAndSetIfChanged(ref defaultsRestored, value);
        }
        
        public bool CalibrationComplete => calibrationComplete.Value;
        public string TapNum => tapNum.Value;
        public string CompletedText => completedText.Value;
        public string AdvanceButtonText => advanceButtonText.Value;

        public ReactiveCommand<Unit, Unit> OkCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> TapCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> RestoreDefaultCommand { get; private set; }


        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            try
            {
                // The resource is looked up as "velreza.Audio.Calibration_Beat.wav".
                audioPlayer.Load(await GetStreamFromFile("Audio.Calibration_Beat.wav"));
                audioPlayer.Play();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);

                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    await App.Current.MainPage.DisplayAlert("Calibration Error", "An error occurred running calibration, please try again. If the problem persists please contact support.", "OK");
                });
                await GoBack();
            }
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            Device.BeginInvokeOnMainThread(() => audioPlayer.Stop());
        }


        private async Task Continue()
        {
            Device.BeginInvokeOnMainThread(() => audioPlayer.Stop());
            await GoBack();
        }

        private void Tapped()
        {
            if (!CalibrationComplete)
            {
                // CalculateOffset multiplies this value by 1000 to get milliseconds, so it is read
                // as seconds.
                taps.Add(audioPlayer.CurrentPosition);
                // Setting TapCount drives all derived properties. The tenth tap completes
                // calibration and triggers the save.
                TapCount = taps.Count;
            }
        }

        private void OnCalibrationComplete()
        {
            Device.BeginInvokeOnMainThread(() => audioPlayer.Stop());
            userService.Preferences.AudioDelay = CalculateOffset(taps);
        }

        /// <summary>
        /// Each tap is reduced to its distance in milliseconds from the nearest multiple of 750,
        /// giving values from 0 to 375. Early and late taps are therefore treated alike. For
        /// example, a tap at 1.62 s gives 1620 % 750 = 120, and a tap at 2.9 s gives 650, which
        /// folds to 100. The result is the median of the sorted distances. Indexes 4 and 5 need at
        /// least six taps, which holds because this runs only at ten.
        /// </summary>
        private float CalculateOffset(List<double> notes)
        {
            List<int> deltas = new List<int>();
            foreach (double note in notes)
            {
                var delta = (int)(note * 1000) % 750;
                if (delta > 375) delta = 750 - delta;
                deltas.Add(delta);
            }

            deltas.Sort();
            // With ten sorted values, indexes 4 and 5 are the middle pair. Values 90 and 110
            // average to 100.
            float trimmedAverage = deltas[4];
            trimmedAverage = (trimmedAverage+deltas[5])/2;
            return trimmedAverage;
        }

        private void RestoreDefault()
        {
            Device.BeginInvokeOnMainThread(() => audioPlayer.Stop());
            // Zero delay. Setting DefaultsRestored marks calibration complete and switches the
            // text to "Defaults restored".
            userService.Preferences.AudioDelay = 0;
            DefaultsRestored = true;
        }

        private Task<System.IO.Stream> GetStreamFromFile(string filename)
        {
            // The manifest lookup runs on a thread-pool thread. The name is prefixed with
            // "velreza." to match the assembly's resource naming.
            return Task.Run(() =>
            {
                var assembly = typeof(App).GetTypeInfo().Assembly;
                return assembly.GetManifestResourceStream($"velreza.{filename}");
            });
        }
    }
}
