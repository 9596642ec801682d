/*
 * Plain serializable records for a user's profile, their activity statistics, their settings and a
 * smaller two-field settings record. They hold only public fields and no logic, so any defaults
 * live in the field initializers. Nullable fields let an absent value stay distinct from zero or
 * false.
 */
using Galnovik.Api.Models.Workouts;
using System;
using System.Collections.Generic;

using static Galnovik.Services.Content.ContentTypes;

namespace Galnovik.Services.User {
    /// <summary>
    /// Marked with the Serializable attribute so the runtime's serializers accept it; any reading
    /// and writing of these records is done elsewhere.
    /// </summary>
    [Serializable]
    public class UserInfo {
        public int id;
        public string uuid;
        public string displayName;
        public string firstName;
        public string lastName;
        public string email;
        public DateTime joinedDate;
        public string location;
        public string profileImage;
        /// <summary>
        /// Nullable, so an unset gender is null rather than the default '\0' character.
        /// </summary>
        public char? gender;
        public DateTime? dob;
        public float? heightCm;
        public float? weightKg;
        public bool isPremium;
    }

    /// <summary>
    /// Each statistic appears once per window of seven, thirty and ninety days, and each value is
    /// paired with a change field of the same name.
    /// </summary>
    [Serializable]
    public class UserMetrics {
        public int totalPunchesThrown;
        public int? punchesThrownThisWeek;
        public int? punchesThrownToday;
        public int? lifetimeScore;
        /// <summary>
        /// Durations here and in the activeTime fields are kept as strings and carried as text, not
        /// parsed.
        /// </summary>
        public string avgTimePerWorkout;
        public int longestWeeklyStreak;
        public int longestDailyStreak;
        public int currentWeeklyStreak;
        public int currentDailyStreak;
        public int? topTenLeaderboards;
        public string globalRank;


        /// <summary>
        /// Calories, activities and punch totals are non-nullable, so a missing value reads as 0.
        /// Velocity, timing, hands-up and location averages are nullable and can be absent.
        /// </summary>
        public int caloriesBurnedSevenDays;
        public int caloriesBurnedSevenDaysChange;
        public int activitiesCompletedSevenDays;
        public int activitiesCompletedSevenDaysChange;
        public string activeTimeSevenDays;
        public string activeTimeSevenDaysChange;
        public int totalPunchesSevenDays;
        public float totalPunchesSevenDaysChangePercent;
        public float goodHitsSevenDaysPercent;
        public float goodHitsSevenDaysChangePercent;
        public float avgForceSevenDays;
        public float avgForceSevenDaysChangePercent;
        public float? avgVelocitySevenDays;
        public float? avgVelocitySevenDaysChangePercent;
        public float? avgTimingSevenDays;
        public float? avgTimingSevenDaysChangePercent;
        public float? avgHandsUpSevenDays;
        public float? avgHandsUpSevenDaysChangePercent;
        public float? avgLocationSevenDays;
        public float? avgLocationSevenDaysChangePercent;

        /// <summary>
        /// Same twenty fields as the seven-day block, in the same order.
        /// </summary>
        public int caloriesBurnedThirtyDays;
        public int caloriesBurnedThirtyDaysChange;
        public int activitiesCompletedThirtyDays;
        public int activitiesCompletedThirtyDaysChange;
        public string activeTimeThirtyDays;
        public string activeTimeThirtyDaysChange;
        public int totalPunchesThirtyDays;
        public float totalPunchesThirtyDaysChangePercent;
        public float goodHitsThirtyDaysPercent;
        public float goodHitsThirtyDaysChangePercent;
        public float avgForceThirtyDays;
        public float avgForceThirtyDaysChangePercent;
        public float? avgVelocityThirtyDays;
        public float? avgVelocityThirtyDaysChangePercent;
        public float? avgTimingThirtyDays;
        public float? avgTimingThirtyDaysChangePercent;
        public float? avgHandsUpThirtyDays;
        public float? avgHandsUpThirtyDaysChangePercent;
        public float? avgLocationThirtyDays;
        public float? avgLocationThirtyDaysChangePercent;

        /// <summary>
        /// Same layout again; adding a statistic means adding it to all three windows.
        /// </summary>
        public int caloriesBurnedNinetyDays;
        public int caloriesBurnedNinetyDaysChange;
        public int activitiesCompletedNinetyDays;
        public int activitiesCompletedNinetyDaysChange;
        public string activeTimeNinetyDays;
        public string activeTimeNinetyDaysChange;
        public int totalPunchesNinetyDays;
        public float totalPunchesNinetyDaysChangePercent;
        public float goodHitsNinetyDaysPercent;
        public float goodHitsNinetyDaysChangePercent;
        public float avgForceNinetyDays;
        public float avgForceNinetyDaysChangePercent;
        public float? avgVelocityNinetyDays;
        public float? avgVelocityNinetyDaysChangePercent;
        public float? avgTimingNinetyDays;
        public float? avgTimingNinetyDaysChangePercent;
        public float? avgHandsUpNinetyDays;
        public float? avgHandsUpNinetyDaysChangePercent;
        public float? avgLocationNinetyDays;
        public float? avgLocationNinetyDaysChangePercent;
    }

    /// <summary>
    /// Holds one user's settings; the five favourites lists and the sorting dictionary start empty
    /// on a new instance.
    /// </summary>
    [Serializable]
    public class SettingsFile {
        public int DeviceDelay;
        public int AudioDelay;
        public int CastingDelay;
        public bool Southpaw;
        public bool CountIn;
        public bool LightPunch;
        public bool GOFlash;
        /// <summary>
        /// Nullable, so null means no allowance was set, which is kept distinct from an allowance
        /// of 0.
        /// </summary>
        public int? PRE_PUNCH_ALLOWANCE;
        public int? POST_PUNCH_ALLOWANCE;
        public bool OverrideDeviceSpeed;
        public int DeviceOverrideValue;
        public int LastDifficulty;
        /// <summary>
        /// Unlike the lists below it, this one has no initializer, so it is null on a new instance
        /// and must be created before anything is added.
        /// </summary>
        public List<string> ShownPrompts;
        public List<string> FavoriteSongs = new List<string>();
        public List<string> FavoriteWorkouts = new List<string>();
        public List<string> FavoriteSparringSessions = new List<string>();
        public List<string> FavoriteBuildAndRestores = new List<string>();
        public List<string> FavoriteMittDrills = new List<string>();
        /// <summary>
        /// Keyed by workout type; a type never stored is absent, and reading it with the indexer
        /// throws KeyNotFoundException, so use TryGetValue.
        /// </summary>
        public Dictionary<WorkoutTypes, string> TypedSortingOption = new Dictionary<WorkoutTypes, string>();
        public string SortingOption;
        public int DailyPunchGoal;
        public string SavedAppVersion;
        /// <summary>
        /// A string, not a DateTime, so it is not checked or converted here.
        /// </summary>
        public string SavedTime;
        public bool EndScreenGoodHitsFraction;
        public bool HideLBGoExplainer;
        public bool UseListTrackSelectLayout;
        public int PlaylistDelay;
        public bool HasReviewed;
        /// <summary>
        /// Null until a review prompt has been recorded.
        /// </summary>
        public DateTime? LastReviewPrompt;
        public bool HasSeenWelcomePopup;
        public int GiveawayGoDoubles;
        public bool GOIgnoreFirmware;
    }

    /// <summary>
    /// Only two fields; a new instance has LastWorld at the enum's zero value and EnableGo false.
    /// </summary>
    [Serializable]
    public class SharedSettingsFile {
        public DeviceType LastWorld;
        public bool EnableGo;
    }
}
