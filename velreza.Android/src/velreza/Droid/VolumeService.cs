/*
 * Exposes the Android media stream volume as a fraction from 0 to 1, and raises ButtonClicked when
 * a content observer reports a change. SettingsContentObserver forwards each OnChange to the
 * instance returned by VolumeService.Instance, so subscribers must attach to that instance. The
 * static AudioManager must be set before SystemVolume is used.
 */
using System;
using Xamarin.Essentials;
using Android.Media;
using Android.Provider;
using Android.Database;
using Android.OS;
using Java.Lang;
using Galnovik.Services;

namespace velreza.Droid
{
    internal class SettingsContentObserver : ContentObserver
    {
        public SettingsContentObserver(Handler handler)
            : base(handler)
        {
        }

        public override bool DeliverSelfNotifications()
        {
            return base.DeliverSelfNotifications();
        }

        public override void OnChange(bool selfChange)
        {

            // The event is raised before the base OnChange runs.
            VolumeService.Instance.OnVolumeChanged();
            base.OnChange(selfChange);
        }

    }

    public class VolumeService : IVolumeService
    {

        #region Setup

        private static VolumeService _instance;
        public static VolumeService Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new VolumeService();
                return _instance;
            }
        }

        internal static AudioManager AudioManager;

        public VolumeService()
        {
            // The first instance constructed, whether created directly or lazily, becomes the one
            // that Instance returns.
            if (_instance == null)
                _instance = this;
        }

        #endregion

        #region Methods
        internal void OnVolumeChanged()
        {
            ButtonClicked?.Invoke(this, EventArgs.Empty);
        }


       public void AddObserver(System.Action aAction)
       {
       }
       

        /// <summary>Gets or sets the system media volume</summary>
        public float SystemVolume
        {
            // Gives the current level as a fraction of the stream's maximum; for example, level 6
            // of 15 gives 0.4.
            get { return (float)AudioManager.GetStreamVolume(Android.Media.Stream.Music) / (float)AudioManager.GetStreamMaxVolume(Android.Media.Stream.Music); }
            set
            {
                // The fraction is scaled back to steps and rounded; for example, 0.5 of 15 gives
                // 7.5, which Math.Round's round-to-even turns into 8.
                AudioManager.SetStreamVolume(Android.Media.Stream.Music,
           (int)System.Math.Round(value * AudioManager.GetStreamMaxVolume(Android.Media.Stream.Music)), VolumeNotificationFlags.Vibrate);
            }
        }

        #endregion

        #region Events

        /// <summary>Occurs when device's volume buttons have been clicked</summary>
        public event System.EventHandler ButtonClicked;

        #endregion
    }
}
