// Stand-in for Braze's Android binding (Com.Braze.Braze, not served here): analytics, plain; records nothing.
using Android.Content;

namespace Com.Braze
{
    public class Braze : Java.Lang.Object
    {
        static readonly Braze instance = new Braze();

        Braze()
        {
        }

        public static Braze GetInstance(Context context) => instance;

        public void ChangeUser(string userId)
        {
        }
    }
}
