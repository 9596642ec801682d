/*
 * Keeps an in-memory cache of workout content, trainer lists and genre lists for each workout
 * type, and fills each entry from ContentApi on first request or when a refresh is forced.
 * GetDataForType maps a type to one of six ContentData holders, which GetContent, GetTrainers and
 * GetGenres read and write through. GetContentByID, the recommendation lookups and
 * GetHomeScreenBuckets all build on GetContent. GetHomeScreenBuckets also waits for the user
 * service's workout history to load before reading challenges. Separate helpers report the size of
 * the on-disk Tracks folder and trim it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Galnovik.Api.Client;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Content.ServerResponses;
using Galnovik.Services.User;
using Serilog;

namespace Galnovik.Services.Content
{
    public class ContentService : IContentService
    {
        ContentApi api;
        /// <summary>
        /// One cache holder per workout type, picked by GetDataForType; each download replaces the
        /// Content, Artists or Genres list inside it whole, and a null list counts as not yet
        /// loaded.
        /// </summary>
        ContentData Classes = new ContentData();
        ContentData SparringSessions = new ContentData();
        ContentData BuildAndRestores = new ContentData();
        ContentData IntroVideos = new ContentData();
        ContentData PunchTracks = new ContentData();
        ContentData MittDrills = new ContentData();

        public ContentService(IUserService userService)
        {
            api = new ContentApi(userService);
        }

        /// <summary>
        /// Any type outside the six handled cases throws NotImplementedException, which the three
        /// Get methods catch so they can log and return null.
        /// </summary>
        private ContentData GetDataForType(ContentTypes.WorkoutTypes type)
        {
            switch (type)
            {
                case ContentTypes.WorkoutTypes.Trainers: return Classes;
                case ContentTypes.WorkoutTypes.Sparring: return SparringSessions;
                case ContentTypes.WorkoutTypes.Builds: return BuildAndRestores;
                case ContentTypes.WorkoutTypes.Videos: return IntroVideos;
                case ContentTypes.WorkoutTypes.PunchTracks: return PunchTracks;
                case ContentTypes.WorkoutTypes.MittDrills: return MittDrills;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Runs on a background task and returns at once with nothing to await. Downloads come in
        /// three waves, each waiting for the one before: content for five types (not MittDrills),
        /// then trainers for three, then genres for four. Every call forces a download, so existing
        /// cache entries are replaced.
        /// </summary>
        public void GetAllContent(bool tablet)
        {
            Task.Run(async () =>
            {
                await Task.WhenAll(new Task<List<Content>>[] {
                GetContent(ContentTypes.WorkoutTypes.Trainers, true, tablet),
                GetContent(ContentTypes.WorkoutTypes.Sparring, true, tablet),
                GetContent(ContentTypes.WorkoutTypes.Builds, true, tablet),
                GetContent(ContentTypes.WorkoutTypes.Videos, true, tablet),
                GetContent(ContentTypes.WorkoutTypes.PunchTracks, true, tablet)
            });

                await Task.WhenAll(new Task<List<Artist>>[] {
                GetTrainers(ContentTypes.WorkoutTypes.Trainers, true),
                GetTrainers(ContentTypes.WorkoutTypes.Sparring, true),
                GetTrainers(ContentTypes.WorkoutTypes.Builds, true),
            });

                await Task.WhenAll(new Task<List<string>>[] {
                GetGenres(ContentTypes.WorkoutTypes.Trainers, true),
                GetGenres(ContentTypes.WorkoutTypes.Sparring, true),
                GetGenres(ContentTypes.WorkoutTypes.Builds, true),
                GetGenres(ContentTypes.WorkoutTypes.PunchTracks, true),
            });
            });
        }

        /// <summary>
        /// Returns the cached list unless it is null or forceDownload is set. Only the holder
        /// lookup is guarded: an unsupported type logs and yields null, while errors from the
        /// download itself reach the caller.
        /// </summary>
        public async Task<List<Content>> GetContent(ContentTypes.WorkoutTypes type, bool forceDownload, bool tablet)
        {
            List<Content> content = null;

            try
            {
                content = GetDataForType(type).Content;
            }
            catch
            {
                Log.Error($"Can't download content for type {type}");
                return null;
            }

            if (content == null || forceDownload)
            {
                content = await api.GetContent(type, tablet).ConfigureAwait(false);
                // The comparator puts b before a, so the list is newest first: for items published
                // on day 10 and day 20, the day-20 item comes first. GetHomeScreenBuckets relies
                // on index 0 being the newest.
                content.Sort((a, b) => b.Published.CompareTo(a.Published));
                GetDataForType(type).Content = content;
            }

            return content;
        }

        /// <summary>
        /// Same cache-or-download pattern as GetContent, but the trainer list is stored in the
        /// order the server returns it.
        /// </summary>
        public async Task<List<Artist>> GetTrainers(ContentTypes.WorkoutTypes type, bool forceDownload)
        {
            List<Artist> artists = null;

            try
            {
                artists = GetDataForType(type).Artists;
            }
            catch
            {
                Log.Error($"Can't download content for type {type}");
                return null;
            }

            if (artists == null || forceDownload)
            {
                artists = await api.GetTrainers(type).ConfigureAwait(false);
                GetDataForType(type).Artists = artists;
            }

            return artists;
        }

        public async Task<List<string>> GetGenres(ContentTypes.WorkoutTypes type, bool forceDownload)
        {
            List<string> genres = null;

            try
            {
                genres = GetDataForType(type).Genres;
            }
            catch
            {
                Log.Error($"Can't download content for type {type}");
                return null;
            }

            if (genres == null || forceDownload)
            {
                genres = await api.GetGenres(type).ConfigureAwait(false);
                GetDataForType(type).Genres = genres;
            }

            return genres;
        }

        /// <summary>
        /// Every content type read here goes through GetContent, so forceUpdate refreshes Videos,
        /// PunchTracks, Trainers, Sparring and Builds; the recommendation lookup further down reads
        /// the cache without forcing.
        /// </summary>
        public async Task<List<ContentBucket>> GetHomeScreenBuckets(bool tablet, IUserService userService, bool includeFeatured = false, bool forceUpdate = false)
        {
            List<ContentBucket> cats = new List<ContentBucket>();

            ContentBucket newReleases = new ContentBucket() { Name = "New Releases" };
            // Tablet rows are 1.5 times taller: 200 becomes 300 here, and the challenges row's 155
            // becomes 232.5.
            newReleases.HeightRequest = (tablet ? 1.5 : 1) * 200;

            ContentBucket recommended = new ContentBucket() { Name = "Recommended for You" };
            recommended.HeightRequest = (tablet ? 1.5 : 1) * 200;

            ContentBucket challenges = new ContentBucket() { Name = "Community Challenges" };
            challenges.HeightRequest = (tablet ? 1.5 : 1) * 155;

            ContentBucket favorites = new ContentBucket() { Name = "Favorites" };
            favorites.HeightRequest = (tablet ? 1.5 : 1) * 200;

            ContentBucket recent = new ContentBucket() { Name = "Recently Played" };
            recent.HeightRequest = (tablet ? 1.5 : 1) * 200;

            ContentBucket promoBucket = new ContentBucket()
            {
                Name = "Galnovik Technique",
                Contents = await GetContent(ContentTypes.WorkoutTypes.Videos, forceUpdate, tablet)
            };
            promoBucket.HeightRequest = (tablet ? 1.5 : 1) * 200;

            Content featuredTrack = null;

            List<Content> allFilteredContent = new List<Content>();
            // PunchTracks are added first, so index 0 is the newest punch track. When
            // includeFeatured is false, that item is kept out of New Releases; when it is true,
            // featuredTrack stays null and nothing is excluded.
            allFilteredContent.AddRange(await GetContent(ContentTypes.WorkoutTypes.PunchTracks, forceUpdate, tablet));
            if (allFilteredContent.Count > 0 && !includeFeatured)
            { featuredTrack = allFilteredContent[0]; }
            allFilteredContent.AddRange(await GetContent(ContentTypes.WorkoutTypes.Trainers, forceUpdate, tablet));
            allFilteredContent.AddRange(await GetContent(ContentTypes.WorkoutTypes.Sparring, forceUpdate, tablet));
            allFilteredContent.AddRange(await GetContent(ContentTypes.WorkoutTypes.Builds, forceUpdate, tablet));

            allFilteredContent.Sort((a, b) => b.Published.CompareTo(a.Published));

            // Maps slot index to item. Punch tracks can fill only slots 0, 2 and 5, and other
            // types only 1, 3, 4, 6, 7 and 8, so New Releases interleaves them; items whose type
            // slots are already taken are skipped. Example: if only two punch tracks exist, slot 5
            // never fills, the count never reaches nine and New Releases stays empty.
            Dictionary<int, Content> ordered = new Dictionary<int, Content>();

            foreach (Content content in allFilteredContent)
            {
                if (newReleases.Contents.Count < 9 && content != featuredTrack)
                {
                    if (content.WorkoutType == ContentTypes.WorkoutTypes.PunchTracks)
                    {
                        if (!ordered.ContainsKey(0))
                        { ordered.Add(0, content); }
                        else if (!ordered.ContainsKey(2))
                        { ordered.Add(2, content); }
                        else if (!ordered.ContainsKey(5))
                        { ordered.Add(5, content); }
                    }
                    else if (!ordered.ContainsKey(1))
                    { ordered.Add(1, content); }
                    else if (!ordered.ContainsKey(3))
                    { ordered.Add(3, content); }
                    else if (!ordered.ContainsKey(4))
                    { ordered.Add(4, content); }
                    else if (!ordered.ContainsKey(6))
                    { ordered.Add(6, content); }
                    else if (!ordered.ContainsKey(7))
                    { ordered.Add(7, content); }
                    else if (!ordered.ContainsKey(8))
                    { ordered.Add(8, content); }

                    // The count reaches nine only when slots 0 through 8 are all used, so
                    // ordered[i] always finds an entry. Once nine items are added, the bucket
                    // count check above stops any further slotting.
                    if (ordered.Count == 9)
                    {
                        for (int i = 0; i < 9; i++)
                        { newReleases.Contents.Add(ordered[i]); }
                    }
                }

                if (content.Favorite)
                { favorites.Contents.Add(content); }

                if (content.UserLastPlayed != null)
                { recent.Contents.Add(content); }
            }

            // Most recently played first, then trimmed to nine entries; items with no
            // UserLastPlayed were never added.
            recent.Contents = recent.Contents.OrderByDescending(track => track.UserLastPlayed).ToList();
            if (recent.Contents.Count > 9)
            { recent.Contents = recent.Contents.GetRange(0, 9); }

            // Challenges need the user's workout history, which may still be loading. Each pass
            // waits for the next DoneLoading value and checks again, so the loop ends only once
            // WorkoutHistory is set.
            while (userService.WorkoutHistory == null)
            { await userService.DoneLoading.FirstAsync().PublishLast(); }

            challenges.CommunityChallenges = await userService.WorkoutHistory.GetActiveCommunityChallenges();

            // Each recommended id is resolved against the cached lists without forcing a download,
            // and ids found in no list are dropped. WhyRecommended is written onto the cached
            // Content object itself.
            var curated = await api.GetRecommendedBucket();
            if (curated != null)
            {
                foreach (var userContent in curated)
                { 
                    Content content = await GetContentByID(userContent.id, false, tablet);
                    if (content != null)
                    {
                        recommended.Contents.Add(content);
                        content.WhyRecommended = userContent.whyRecommended;
                    }
                }
            }

            // Row order is fixed: New Releases first and Technique last, both added even when
            // empty. Recommended and Challenges appear when they have any entries; Favorites and
            // Recently Played appear only with five or more.
            cats.Add(newReleases);

            if (recommended.Contents.Count > 0)
            { cats.Add(recommended); }

            if (challenges.CommunityChallenges.Count > 0)
            { cats.Add(challenges); }

            if (favorites.Contents.Count > 4)
            { cats.Add(favorites); }

            if (recent.Contents.Count > 4)
            { cats.Add(recent); }

            cats.Add(promoBucket);

            return cats;
        }

        /// <summary>
        /// Resolves the server's recommended ids as GetHomeScreenBuckets does; a null server
        /// response gives an empty list.
        /// </summary>
        public async Task<List<Content>> GetRecommended(bool tablet)
        {
            List<Content> recomendedTracks = new List<Content>();

            IEnumerable<HomeContent> homeContent = await api.GetRecommendedBucket();

            if (homeContent != null)
            {
                foreach (var userContent in homeContent)
                { 
                    Content current = await GetContentByID(userContent.id, false, tablet);
                    if (current != null)
                    {
                        recomendedTracks.Add(current);
                        current.WhyRecommended = userContent.whyRecommended;
                    }
                }
            }

            return recomendedTracks;
        }

        /// <summary>
        /// uuid is used only in the following-only check below. Only a result holding exactly one
        /// entry equal to that uuid is emptied; a longer list keeps the user's own row.
        /// </summary>
        public async Task<List<LeaderboardUser>> GetLeaderboard(int contentId, int difficulty = 0, bool followingOnly = false, int? maxResults = null, string uuid = null)
        {
            List<LeaderboardUser> leaderboard = await api.GetLeaderboard(contentId, difficulty, followingOnly, maxResults);

            // When following only, the leaderboard will often simply contain your own uuid thanks to server logic
            // Remove your own user in that case
            if (followingOnly && !string.IsNullOrEmpty(uuid) && leaderboard.Count == 1 && leaderboard[0].uuid == uuid)
            { return new List<LeaderboardUser>(); }

            return leaderboard;
        }

        /// <summary>
        /// Sums the byte lengths of files directly in the Tracks folder, not subfolders, and
        /// formats the total in decimal units. Example: 2,500,000 bytes gives "2.50 MB", while
        /// 999,999 bytes stays under the KB limit and rounds to "1,000 KB". A missing folder or any
        /// other error is logged and returned as "-".
        /// </summary>
        public async Task<string> GetCacheSize()
        {
            return await Task.Run(() =>
            {
                try
                {
                    string directory = Galnovik.Files.GetFullPath("Tracks");

                    float totalSize = 0f;

                    string[] files = Directory.GetFiles(directory);

                    foreach (string file in files)
                    {
                        var currentFile = new FileInfo(file);
                        totalSize += currentFile.Length;
                    }

                    if (totalSize < 1000000)
                    { return $"{(totalSize / 1000):n0} KB"; }
                    else if (totalSize < 1000000000)
                    { return $"{(totalSize / 1000000.0):n2} MB"; }
                    else
                    { return $"{(totalSize / 1000000000.0):n2} GB"; }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                    return "-";
                }
            });
        }

        /// <summary>
        /// Deletes top-level files in Tracks whose creation time is before the cutoff, or all of
        /// them when deleteAll is set. A missing folder means nothing is done; the first failed
        /// deletion is logged and ends the pass, leaving the remaining files.
        /// </summary>
        public Task CleanContentCache(bool deleteAll, DateTime deleteFilesFromBeforeThis)
        {
            return Task.Run(() =>
            {
                try
                {
                    string directory = Galnovik.Files.GetFullPath("Tracks");
                    if (!Directory.Exists(directory))
                    { return; }

                    string[] files = Directory.GetFiles(directory);

                    foreach (string file in files)
                    {
                        if (deleteAll || File.GetCreationTime(file) < deleteFilesFromBeforeThis)
                        { File.Delete(file); }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                }
            });
        }

        /// <summary>
        /// Searches the lists in the order PunchTracks, Trainers, Sparring, Builds, adding
        /// MittDrills only when ApiClientBase.IsVR is set, and returns the first Id match.
        /// forceDownload applies to each list reached, so a forced lookup can start up to five
        /// downloads. Any exception is logged, and the method then returns null, as it does when no
        /// list has the id.
        /// </summary>
        public async Task<Content> GetContentByID(string contentID, bool forceDownload, bool tablet)
        {
            try
            {
                for (int i = 0; i < (ApiClientBase.IsVR ? 5 : 4); i++)
                {
                    List<Content> list = null;
                    switch (i)
                    {
                        case 0: list = await GetContent(ContentTypes.WorkoutTypes.PunchTracks, forceDownload, tablet); break;
                        case 1: list = await GetContent(ContentTypes.WorkoutTypes.Trainers, forceDownload, tablet); break;
                        case 2: list = await GetContent(ContentTypes.WorkoutTypes.Sparring, forceDownload, tablet); break;
                        case 3: list = await GetContent(ContentTypes.WorkoutTypes.Builds, forceDownload, tablet); break;
                        case 4: list = await GetContent(ContentTypes.WorkoutTypes.MittDrills, forceDownload, tablet); break;
                    }

                    Content content = list.Find((a) => a.Id == contentID);
                    if (content != null)
                    { return content; }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }

            return null;
        }
    }

    public static class UserServiceExtensions
    {
        /// <summary>
        /// Collects the distinct content ids across trainer, sparring, quickplay and build/restore
        /// results, in order of first appearance; each List.Contains check scans every id gathered
        /// so far.
        /// </summary>
        public static List<string> ListContentIDs(this WorkoutHistory.AllWorkouts workouts)
        {
            List<string> list = new List<string>();
            foreach (WorkoutResult workout in workouts.trainerResults)
            {
                if (!list.Contains(workout.contentId))
                { list.Add(workout.contentId); }
            }
            foreach (WorkoutResult workout in workouts.sparringResults)
            {
                if (!list.Contains(workout.contentId))
                { list.Add(workout.contentId); }
            }
            foreach (WorkoutResult workout in workouts.quickplayResults)
            {
                if (!list.Contains(workout.contentId.ToString()))
                { list.Add(workout.contentId.ToString()); }
            }
            foreach (WorkoutResult workout in workouts.buildRestoreResults)
            {
                if (!list.Contains(workout.contentId))
                { list.Add(workout.contentId); }
            }

            return list;
        }
    }

    /// <summary>
    /// Plain holder for a workout's description, equipment and featured music; the parameterless
    /// constructor leaves all three null.
    /// </summary>
    public class WorkoutDescription
    {
        public string Description;
        public string Equipment;
        public string FeaturedMusic;

        public WorkoutDescription()
        { }
        public WorkoutDescription(string description, string equipment, string music)
        {
            Description = description;
            Equipment = equipment;
            FeaturedMusic = music;
        }
    }
}
