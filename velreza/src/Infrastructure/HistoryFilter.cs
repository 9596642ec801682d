/*
 * Has the same shape as ContentFilter but applies to history entries, with its own group
 * numbering. Here WorkoutType is 0 and Favorite is 4, while Favorite is 5 among content groups, so
 * a group number only means something within one filter kind.
 */
using System;

namespace velreza.Infrastructure
{
    public class HistoryFilter<T>
    {
        public readonly string Name;
        public readonly Func<T, bool> FilterFunction;
        public readonly int FilterGroup = -1;

        public HistoryFilter(string name, int filterGroup, Func<T, bool> filterFunction)
        {
            Name = name;
            FilterGroup = filterGroup;
            FilterFunction = filterFunction;
        }

        public enum FilterGroups
        {
            WorkoutType,
            Difficulty,
            Length,
            PersonalBest,
            Favorite,

            // Other names callers use for the same groups.
            Type = WorkoutType,
            Starred = Favorite
        }
    }
}
