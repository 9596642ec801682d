/*
 * Holds two leaderboard lists, one for all users and one for followed users only, with count
 * properties that report either an assigned total or, when none has been set, the size of the
 * matching list.
 */
using System.Collections.Generic;
using Galnovik.Services.User;

namespace velreza.Controls
{
    public class AllFollowingLeaderboardGroup
    {
        public List<LeaderboardUser> AllLeaderboard = new List<LeaderboardUser>();
        public List<LeaderboardUser> FollowOnlyLeaderboard = new List<LeaderboardUser>();
        private int allCount = 0;
        private int followCount = 0;

        /// <summary>
        /// A stored zero counts as unset: with allCount at 0 and three entries in the list the
        /// getter returns 3, and after setting 50 it returns 50 whatever the list holds.
        /// </summary>
        public int AllCount
        {
            get
            {
                if (allCount is 0)
                {
                    return AllLeaderboard.Count;
                }
                else
                {
                    return allCount;
                }
            }
            set
            {
                allCount = value;
            }
        }
        /// <summary>
        /// Same zero-as-unset fallback as AllCount, applied to the follow-only list.
        /// </summary>
        public int FollowCount
        {
            get
            {
                if (followCount is 0)
                {
                    return FollowOnlyLeaderboard.Count;
                }
                else
                {
                    return followCount;
                }
            }
            set
            {
                followCount = value;
            }
        }
        //leaderboard is only shown if either list has contents
        public bool Show => AllLeaderboard?.Count > 0 || FollowOnlyLeaderboard?.Count > 0;
    }
}
