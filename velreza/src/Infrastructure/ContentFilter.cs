/*
 * Pairs a display name and a numeric group with a predicate over items. FilterService lets filters
 * in the same group widen the result and filters in different groups narrow it.
 */
using System;

namespace velreza.Infrastructure
{
    public class ContentFilter<T>
    {
        public readonly string Name;
        public readonly Func<T, bool> FilterFunction;
        public readonly int FilterGroup = -1;

        public ContentFilter(string name, int filterGroup, Func<T, bool> filterFunction)
        {
            Name = name;
            FilterGroup = filterGroup;
            FilterFunction = filterFunction;
        }

        public enum FilterGroups
        {
            Difficulty,
            Length,
            Trainer,
            Genre,
            Premium,
            Favorite,
            Completed,
            Expert,

            // Other names callers use for the same groups.
            Artist = Trainer,
            /// <summary>
            /// Starred shares value 5 with Favorite, just as Artist shares 2 with Trainer, so
            /// either name selects the same group.
            /// </summary>
            Starred = Favorite
        }
    }
}
