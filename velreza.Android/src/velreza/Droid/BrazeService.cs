/*
 * Sets the current Braze user to the given id through the SDK instance for the application
 * context.
 */
using Android.App;
using Braze = Com.Braze;
using Galnovik.Services;

namespace velreza.Droid
{
    public class BrazeService : IBrazeService
    {
        public void ChangeUser(string uuid)
        {
            Braze.Braze.GetInstance(Application.Context).ChangeUser(uuid);
        }
    }
}
