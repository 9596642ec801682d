/*
 * Declares the asynchronous contract for workout content, trainers, genres, home-screen buckets,
 * recommendations, leaderboards and a content cache; most lookups take a tablet flag and a force
 * flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Galnovik.Services.Content.ServerResponses;
using Galnovik.Services.User;

namespace Galnovik.Services.Content
{
    public interface IContentService
    {
        /// <summary>
        /// Returns void rather than a Task, so callers cannot await its completion or see its
        /// failures through a returned task.
        /// </summary>
        void GetAllContent(bool tablet);
        Task<List<Content>> GetContent(ContentTypes.WorkoutTypes type, bool forceDownload, bool tablet);
        Task<Content> GetContentByID(string contentID, bool forceDownload, bool tablet);
        Task<List<Artist>> GetTrainers(ContentTypes.WorkoutTypes type, bool forceDownload = false);
        Task<List<string>> GetGenres(ContentTypes.WorkoutTypes type, bool forceDownload = false);
        Task<List<ContentBucket>> GetHomeScreenBuckets(bool tablet, IUserService userService, bool includeFeatured = false, bool forceUpdate = false);
        Task<List<Content>> GetRecommended(bool tablet);
        /// <summary>
        /// contentId is an int here, while GetContentByID takes a string; maxResults and uuid
        /// default to null.
        /// </summary>
        Task<List<LeaderboardUser>> GetLeaderboard(int contentId, int difficulty = 0, bool followingOnly = false, int? maxResults = null, string uuid = null);
        Task<string> GetCacheSize();
        Task CleanContentCache(bool deleteAll, System.DateTime deleteFilesFromBeforeThis);
    }
}
