// Stand-in for Lottie.Forms (Com.Airbnb.Xamarin.Forms.Lottie, not served here): the members velreza calls.
// An AnimationView plays its animation for the animation's length, read from the Lottie JSON in
// the app's assets (frames op - ip at fr frames a second), scaled by Speed and the progress range
// played, and raises OnFinishedAnimation at the end unless it repeats forever. An animation whose
// asset is missing has no frames and ends at once.
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Lottie.Forms
{
    public enum AnimationSource
    {
        AssetOrBundle,
    }

    public enum RepeatMode
    {
        Restart,
        Reverse,
        Infinite,
    }

    /// <summary>
    /// Nothing is drawn in this stub: only the timing and the OnFinishedAnimation event are
    /// imitated, whereas Lottie renders each frame of the animation on the platform view.
    /// </summary>
    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty = BindableProperty.Create(nameof(Animation), typeof(object), typeof(AnimationView), null, propertyChanged: OnAnimationChanged);
        public static readonly BindableProperty AnimationSourceProperty = BindableProperty.Create(nameof(AnimationSource), typeof(AnimationSource), typeof(AnimationView), AnimationSource.AssetOrBundle, propertyChanged: OnAnimationChanged);
        public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(AnimationView), false, propertyChanged: (b, o, n) => ((AnimationView)b).QueueAutoPlay());
        public static readonly BindableProperty RepeatModeProperty = BindableProperty.Create(nameof(RepeatMode), typeof(RepeatMode), typeof(AnimationView), RepeatMode.Restart);
        public static readonly BindableProperty SpeedProperty = BindableProperty.Create(nameof(Speed), typeof(float), typeof(AnimationView), 1f, propertyChanged: (b, o, n) => ((AnimationView)b).Rebase());

        readonly Stopwatch clock = new Stopwatch();
        double length = -1;
        float progress;
        float maxProgress = 1;
        int generation;
        bool autoPlayQueued;

        public event EventHandler OnFinishedAnimation;

        public object Animation
        {
            get => GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        public AnimationSource AnimationSource
        {
            get => (AnimationSource)GetValue(AnimationSourceProperty);
            set => SetValue(AnimationSourceProperty, value);
        }

        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        public RepeatMode RepeatMode
        {
            get => (RepeatMode)GetValue(RepeatModeProperty);
            set => SetValue(RepeatModeProperty, value);
        }

        public float Speed
        {
            get => (float)GetValue(SpeedProperty);
            set => SetValue(SpeedProperty, value);
        }

        public void PlayAnimation() => PlayMinAndMaxProgress(0, 1);

        public void PlayMinAndMaxProgress(float minProgress, float maxProgress)
        {
            progress = minProgress;
            this.maxProgress = maxProgress;
            clock.Restart();
            Schedule();
        }

        public void PauseAnimation()
        {
            if (!clock.IsRunning) return;
            progress = Current();
            clock.Reset();
            generation++;
        }

        public void ResumeAnimation()
        {
            if (clock.IsRunning) return;
            clock.Restart();
            Schedule();
        }

        public void StopAnimation()
        {
            clock.Reset();
            progress = 0;
            generation++;
        }

        static void OnAnimationChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = (AnimationView)bindable;
            view.length = -1;
            view.QueueAutoPlay();
        }

        // The platform view loads the animation once the element is built, so AutoPlay is looked
        // at after the current initializer or XAML pass has set every property.
        void QueueAutoPlay()
        {
            if (autoPlayQueued || !AutoPlay) return;
            autoPlayQueued = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                autoPlayQueued = false;
                if (AutoPlay && Animation != null && !clock.IsRunning)
                    PlayAnimation();
            });
        }

        void Rebase()
        {
            if (!clock.IsRunning) return;
            progress = Current();
            clock.Restart();
            Schedule();
        }

        float Current()
        {
            var seconds = Length();
            if (seconds <= 0) return maxProgress;
            // Progress only moves forward here, because Math.Abs(Speed) drops the sign, whereas
            // Lottie plays the animation backwards for a negative Speed.
            return (float)Math.Min(maxProgress, progress + clock.Elapsed.TotalSeconds * Math.Abs(Speed) / seconds);
        }

        void Schedule()
        {
            var run = ++generation;
            if (RepeatMode == RepeatMode.Infinite) return;
            var seconds = Length();
            var remaining = seconds <= 0 ? 0 : (maxProgress - progress) * seconds / Math.Abs(Speed);
            if (double.IsInfinity(remaining)) return;
            Device.StartTimer(TimeSpan.FromSeconds(Math.Max(remaining, 0.001)), () =>
            {
                if (run == generation)
                {
                    progress = maxProgress;
                    clock.Reset();
                    generation++;
                    OnFinishedAnimation?.Invoke(this, EventArgs.Empty);
                }
                return false;
            });
        }

        double Length()
        {
            if (length < 0)
                length = ReadLength(Animation as string);
            return length;
        }

        static double ReadLength(string name)
        {
            var path = name == null ? null : Path.Combine(AppContext.BaseDirectory, "Assets", name);
            if (path == null || !File.Exists(path)) return 0;
            var json = JObject.Parse(File.ReadAllText(path));
            return ((double)json["op"] - (double)json["ip"]) / (double)json["fr"];
        }
    }
}
