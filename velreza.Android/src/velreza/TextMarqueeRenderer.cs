/*
 * Scroll view renderer that intercepts every touch and then leaves it unconsumed, so neither the
 * scroll view nor its children respond to user touches.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Views;
namespace velreza{
    public class TextMarqueeRenderer : ScrollViewRenderer{

        public TextMarqueeRenderer(Android.Content.Context context) : base(context){
        }

        public override bool OnTouchEvent(MotionEvent ev)
        {
            return false;
        }


        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            return true;
        }


    }

}
