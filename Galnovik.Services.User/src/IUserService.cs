/*
 * Exposes read-only user data objects alongside three settable flags, plus an observable stream of
 * booleans about loading.
 */
using System;

namespace Galnovik.Services.User
{
    public interface IUserService
    {
       Account Account { get; }

       Preferences Preferences { get; }

       PhoneSettings PhoneSettings { get; }

        WorkoutHistory WorkoutHistory { get; }

        LocationDB LocationDB { get; }

        bool JustSignedUp { get; set; }

        bool SettingsQuestionnaire { get; set; }

        bool UserViewedHome { get; set; }

        /// <summary>
        /// Values arrive as an IObservable stream; this declaration alone does not fix when or how
        /// often implementers emit them.
        /// </summary>
        IObservable<bool> DoneLoading { get; }
    }
}
