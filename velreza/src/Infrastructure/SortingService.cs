/*
 * Holds the app-wide sort choice as static state and applies it to content and workout-result
 * lists. Assigning SortingMethod raises OnSortingChanged so views can re-sort.
 * TryParseSortingMethod turns a stored name into one of the preset filters. The two ApplySort
 * overloads order their input by the current filter's SortMethod.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galnovik.Services.Content;

namespace velreza.Infrastructure
{
    public class SortingService
    {
        #region Sorting Methods
        
        /// <summary>
        /// Pairs a display name with the SortMethod that ApplySort switches on.
        /// </summary>
        public class SortFilter<T> where T : Content
        {
            public readonly string Name;
            public readonly SortMethod SortFunction;

            public SortFilter(string name, SortMethod sortFunction)
            {
                Name = name;
                SortFunction = sortFunction;
            }
        }

        public static readonly SortFilter<Content> NewestFilter = new SortFilter<Content>("Newest", SortMethod.Newest);
        public static readonly SortFilter<Content> AlphabeticalFilter = new SortFilter<Content>("Alphabetical", SortMethod.Alphabetical);
        public static readonly SortFilter<Content> DatePlayedFilter = new SortFilter<Content>("Date Played", SortMethod.DatePlayed);

        public enum SortMethod
        {
            None,
            Alphabetical,
            Newest,
            DatePlayed
        }

        /// <summary>
        /// Newest is the filter in use until something assigns SortingMethod.
        /// </summary>
        private static SortFilter<Content> sortMethod = NewestFilter;
        public static SortFilter<Content> SortingMethod
        {
            get => sortMethod;
            set
            {
                sortMethod = value;
                // The event fires on every assignment, even when the same filter is assigned
                // again. The sender is null because the property is static.
                OnSortingChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static void TryParseSortingMethod(string method)
        {
            // Enum.TryParse is case-sensitive here and also accepts numbers, so "Newest" and "2"
            // both select Newest. Text that does not parse leaves the current filter unchanged.
            var parsed = Enum.TryParse(method, out SortMethod sortMethodValue);

            if (!parsed)
            {
                return;
            }

            switch (sortMethodValue)
            {
                case SortMethod.Alphabetical:
                    SortingMethod = AlphabeticalFilter;
                    break;
                case SortMethod.DatePlayed:
                    SortingMethod = DatePlayedFilter;
                    break;
                case SortMethod.Newest:
                    SortingMethod = NewestFilter;
                    break;
                // Reached for None and for numeric strings outside the enum. For example, "7"
                // produces a new filter named "7", which ApplySort then treats as its default
                // case.
                default:
                    SortingMethod = new SortFilter<Content>(sortMethodValue.ToString(), sortMethodValue);
                    break;
            }
        }

        /// <summary>
        /// The switch runs when the method is called, so a later change to SortingMethod does not
        /// affect a sequence already returned. The ordering itself runs lazily, when the sequence
        /// is enumerated.
        /// </summary>
        public static IEnumerable<Content> ApplySort(IEnumerable<Content> tracks)
        {
            switch (SortingMethod.SortFunction)
            {
                case SortMethod.Alphabetical:
                    return tracks.OrderBy(track => track.Name);
                case SortMethod.DatePlayed:
                    // Most recently played first; ties, such as items never played, fall back to
                    // the newest Published date.
                    return tracks.OrderByDescending(track => track.UserLastPlayed).ThenByDescending(track => track.Published);
                default:
                    return tracks.OrderByDescending(track => track.Published);

            }
        }

        /// <summary>
        /// Unlike the Content overload, DatePlayed has no case of its own here. DatePlayed, None
        /// and any undefined value all sort by completedAt, newest first.
        /// </summary>
        public static IEnumerable<ResultEntry> ApplySort(IEnumerable<ResultEntry> workouts)
        {
            switch (SortingMethod.SortFunction)
            {
                case SortMethod.Alphabetical:
                    return workouts.OrderBy(workout => workout.TrackName);
                case SortMethod.Newest:
                    return workouts.OrderByDescending(workout => workout.RefResult.publishedDate);
                default:
                    return workouts.OrderByDescending(workout => workout.RefResult.completedAt);

            }
        }

        #endregion

        #region Event Handling

        public static event EventHandler OnSortingChanged;

        #endregion
    }
}
