// Stand-in for Plugin.MediaManager.Forms (not served here): the members velreza calls.
// A VideoView hands its Source to the shared media manager, which opens it and plays it at once
// when AutoPlay is set; the picture itself belongs to the platform renderer, which this headless
// stand-in has none of.
using MediaManager.Video;
using Xamarin.Forms;

namespace MediaManager.Video
{
    public enum VideoAspectMode
    {
        AspectFit,
    }
}

namespace MediaManager.Forms
{
    public class VideoView : View
    {
        public static readonly BindableProperty VideoAspectProperty = BindableProperty.Create(nameof(VideoAspect), typeof(VideoAspectMode), typeof(VideoView), VideoAspectMode.AspectFit);
        public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(VideoView), false);
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(object), typeof(VideoView), null,
            propertyChanged: (b, o, n) => CrossMediaManager.Instance.Load(n?.ToString(), ((VideoView)b).AutoPlay));

        public VideoAspectMode VideoAspect
        {
            get => (VideoAspectMode)GetValue(VideoAspectProperty);
            set => SetValue(VideoAspectProperty, value);
        }

        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        public object Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }
    }
}
