// Stand-in for Mono.Android's Android.Views: View and ViewGroup as the renderers' bases (headless: nothing is drawn), MotionEvent.
using Android.Content;
using Android.Graphics.Drawables;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public Drawable Background { get; set; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        /// <summary>
        /// Always false in this stub; Android's View returns true from onTouchEvent for a clickable
        /// or long-clickable view, consuming the event.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent e) => false;
    }

    public abstract class ViewGroup : View
    {
        protected ViewGroup(Context context)
            : base(context)
        {
        }

        public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        MotionEvent()
        {
        }
    }
}
