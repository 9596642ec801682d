/*
 * Holds two static lists of active filters, one for content and one for history entries, plus
 * predefined filters that callers can switch on. AddFilter and RemoveFilter raise OnFiltersChanged
 * with a null sender only when a list actually changes. Clear empties both lists without raising
 * the event. The two Get methods keep an item when, for every group present among the active
 * filters, at least one filter of that group accepts it.
 */
using velreza.ViewModels;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Prism.Ioc;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace velreza.Infrastructure
{
    /// <summary>
    /// A service and system of handling multiple filters
    /// This service is responsible for taking a starting list and generating a new filtered list from the ActiveFilters list
    /// It's also responsible for notifying ViewModels that the active filter list has changed 
    /// </summary>
    public class FilterService
    {
        public static List<ContentFilter<Galnovik.Services.Content.Content>> ActiveContentFilters = new List<ContentFilter<Galnovik.Services.Content.Content>>();
        public static List<HistoryFilter<ResultEntry>> ActiveHistoryFilters = new List<HistoryFilter<ResultEntry>>();


        public static readonly ContentFilter<Galnovik.Services.Content.Content> ContentFavoriteFilter = new ContentFilter<Galnovik.Services.Content.Content>("", (int)ContentFilter<Galnovik.Services.Content.Content>.FilterGroups.Favorite, x => x.Favorite);

        /// <summary>
        /// Accepts content whose MaxDifficulty is 3 or more.
        /// </summary>
        public static readonly ContentFilter<Galnovik.Services.Content.Content> ExpertFilter = new ContentFilter<Galnovik.Services.Content.Content>("Has Expert Level", (int)ContentFilter<Galnovik.Services.Content.Content>.FilterGroups.Expert, x => x.MaxDifficulty > 2);
        /// <summary>
        /// Premium and Basic share the Premium group, so with both active every item passes that
        /// group. Completed and Not Completed pair up in the Completed group the same way.
        /// </summary>
        public static readonly ContentFilter<Galnovik.Services.Content.Content> PremiumFilter = new ContentFilter<Galnovik.Services.Content.Content>("Premium", (int)ContentFilter<Galnovik.Services.Content.Content>.FilterGroups.Premium, x => x.Premium);
        public static readonly ContentFilter<Galnovik.Services.Content.Content> NonPremiumFilter = new ContentFilter<Galnovik.Services.Content.Content>("Basic", (int)ContentFilter<Galnovik.Services.Content.Content>.FilterGroups.Premium, x => !x.Premium);
        public static readonly ContentFilter<Galnovik.Services.Content.Content> CompletedFilter = new ContentFilter<Galnovik.Services.Content.Content>("Completed", (int)ContentFilter<Galnovik.Services.Content.Content>.FilterGroups.Completed, x => x.UserHasPlayed);
        public static readonly ContentFilter<Galnovik.Services.Content.Content> NotCompletedFilter = new ContentFilter<Galnovik.Services.Content.Content>("Not Completed", (int)ContentFilter<Galnovik.Services.Content.Content>.FilterGroups.Completed, x => !x.UserHasPlayed);


        public static readonly HistoryFilter<ResultEntry> PersonalBestFilter = new HistoryFilter<ResultEntry>("Personal Best", (int)HistoryFilter<ResultEntry>.FilterGroups.PersonalBest, x => x.IsPersonalBest);
        /// <summary>
        /// Resolves the user service from the container on every call. If the container, the
        /// service or its preferences is missing, the comparison with true yields false and the
        /// entry is filtered out.
        /// </summary>
        public static readonly HistoryFilter<ResultEntry> ResultFavoriteFilter = new HistoryFilter<ResultEntry>("", (int)HistoryFilter<ResultEntry>.FilterGroups.Favorite, x => ContainerLocator.Container?.Resolve<IUserService>()?.Preferences?.CheckFavorite(Galnovik.Services.Content.ContentTypes.WorkoutTypes.Undefined, x.ContentID) == true);

        public static event EventHandler OnFiltersChanged;

        public static void AddFilter(ContentFilter<Galnovik.Services.Content.Content> newFilter) {
            // ContentFilter does not override equality, so Contains matches only the same
            // instance. Adding one instance twice is ignored and raises no event.
            if (ActiveContentFilters.Contains(newFilter)) return;
            ActiveContentFilters.Add(newFilter);
            OnFiltersChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void AddFilter(HistoryFilter<ResultEntry> newFilter)
        {
            if (ActiveHistoryFilters.Contains(newFilter)) return;
            ActiveHistoryFilters.Add(newFilter);
            OnFiltersChanged?.Invoke(null, EventArgs.Empty);
        }


        public static void RemoveFilter(ContentFilter<Galnovik.Services.Content.Content> filter) {
            if (ActiveContentFilters.Remove(filter))
                OnFiltersChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void RemoveFilter(HistoryFilter<ResultEntry> filter)
        {
            if (ActiveHistoryFilters.Remove(filter))
                OnFiltersChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Raises no OnFiltersChanged, so listeners are not told the filters were cleared.
        /// </summary>
        public static void Clear() {
            ActiveContentFilters.Clear();
            ActiveHistoryFilters.Clear();
        }

        public static List<Galnovik.Services.Content.Content> GetContentFromFilters(List<Galnovik.Services.Content.Content> startingList) {
            var newList = new List<Galnovik.Services.Content.Content>();

            try
            {
                for (int content = 0; content < startingList.Count; content++)
                {
                    // For each item, maps every group number to whether any filter of that group
                    // has accepted the item yet.
                    Dictionary<int, bool> filterGroupResult = new Dictionary<int, bool>();
                    //go through all the filters in each content
                    foreach (var filter in ActiveContentFilters)
                    {
                        //as long as there is a filter function
                        if (filter.FilterFunction != null)
                        {
                            // A group seen for the first time starts as false. Once it is true,
                            // continue skips the group's remaining filters. Filters with a null
                            // function are ignored and create no group.
                            if (!filterGroupResult.ContainsKey(filter.FilterGroup)) filterGroupResult.Add(filter.FilterGroup, false); //This means nothing has hit yet
                            else if (filterGroupResult[filter.FilterGroup]) continue; //This means the group is done already
                            if (filter.FilterFunction(startingList[content])) filterGroupResult[filter.FilterGroup] = true;
                        }
                    }

                    //All groups found atleast once a true
                    if (!filterGroupResult.ContainsValue(false))
                    {
                        // Example: with Premium, Basic and Completed active, an unplayed premium
                        // item sets the Premium group true and the Completed group false, so it is
                        // left out. With no active filters the map is empty and every item is
                        // kept.
                        newList.Add(startingList[content]);
                    }

                }

            }
            catch (Exception e)
            {
                // A null startingList or a throwing predicate ends up here. Items collected before
                // the failure are still returned.
                Log.Error(e, e.Message);
            }
            return newList;
        }

        public static List<ResultEntry> GetWorkoutsFromFilters(List<ResultEntry> startingList)
        {

            var newList = new List<ResultEntry>();
            try
            {
                for (int content = 0; content < startingList.Count; content++)
                {
                    // Uses the same group logic as GetContentFromFilters, applied to
                    // ActiveHistoryFilters with their own group numbers.
                    Dictionary<int, bool> filterGroupResult = new Dictionary<int, bool>();
                    //go through all the filters in each content
                    if(ActiveHistoryFilters != null)
                    foreach (var filter in ActiveHistoryFilters)
                    {
                        //as long as there is a filter function
                        if (filter.FilterFunction != null)
                        {
                            if (!filterGroupResult.ContainsKey(filter.FilterGroup)) filterGroupResult.Add(filter.FilterGroup, false); //This means nothing has hit yet
                            else if (filterGroupResult[filter.FilterGroup]) continue; //This means the group is done already
                            if (filter.FilterFunction(startingList[content])) filterGroupResult[filter.FilterGroup] = true;
                        }
                    }

                    //All groups found atleast once a true
                    if (!filterGroupResult.ContainsValue(false))
                    {
                        newList.Add(startingList[content]);
                    }

                }

            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
            return newList;
        }
    }
}
