/*
 * Fetches workout catalogue data from the content service and turns it into app-side objects. Each
 * public method builds a relative endpoint from a workout type or id, downloads it with the
 * inherited GetAsync, and parses the stream with the inherited DeserializeJsonAsync into a
 * server-response shape. GetContent then maps the per-type shapes onto one shared Content model
 * and asks the injected user service for favourite flags. The filter, leaderboard and home methods
 * return the parsed lists directly. The class itself holds no state besides the user service.
 */
using System;
using System.Collections.Generic;
using Serilog;
using Galnovik.Api.Client;
using Galnovik.Services.Content.ServerResponses;
using System.Threading.Tasks;
using Galnovik.Services.User;

namespace Galnovik.Services.Content
{
    public class ContentApi : ApiClientBase
    {
        /// <summary>
        /// Read for every item GetContent maps, to set favourite flags; when its Preferences is
        /// null, items are simply marked not favourite.
        /// </summary>
        private readonly IUserService userService;


        public ContentApi(IUserService userService)
        {
            this.userService = userService;
        }


        /// <summary>
        /// Returns one Content per item in the type's list, or null when the type has no URL or no
        /// mapping branch below; an empty server list gives an empty list, not null. Each branch
        /// deserializes into its own response class because the payloads differ in layout (tracks,
        /// content, introContentItems, songs).
        /// </summary>
        public async Task<List<Content>> GetContent(ContentTypes.WorkoutTypes type, bool tablet)
        {
            // ContentTypes supplies the path; a null or empty result is the only early exit that
            // logs before returning null.
            var urlEndpoint = ContentTypes.ToContentURL(type);

            if (string.IsNullOrEmpty(urlEndpoint))
            {
                Log.Error($"Can't get content for type {type}");
                return null;
            }

            // Only one of the branches below reads this stream, and which deserializer runs
            // depends on type, so the payload must match that type's response schema.
            var contentStream = await GetAsync(urlEndpoint).ConfigureAwait(false);

            var contentList = new List<Content>();

            // Trainer, Sparring and Mitt items share one field layout; Trainer and Sparring also
            // copy gap data into PunchGaps.
            if (type == ContentTypes.WorkoutTypes.Trainer)
            {
                var trackList = await DeserializeJsonAsync<TrainerClassList>(contentStream).ConfigureAwait(false);

                foreach (var t in trackList.tracks)
                {
                    // DateTime.Parse uses the current culture and throws on a null or unparseable
                    // publishedDate, which aborts the whole call rather than skipping one item.
                    // Favorite falls back to false when Preferences is null.
                    contentList.Add(new Content()
                    {
                        WorkoutType = ContentTypes.WorkoutTypes.Trainer,
                        Id = t.id,
                        Endpoint = t.itemId,
                        Intensity = t.difficulty,
                        Name = t.displayName,
                        Artist = t.trainerName,
                        ArtistID = t.trainerId,
                        Genres = t.genres,
                        Description = new WorkoutDescription(t.description, t.equipment, t.music),
                        Published = DateTime.Parse(t.publishedDate),
                        LengthSeconds = t.lengthInSeconds,
                        ImageURL = t.imageUrl,
                        VideoURL = t.url,
                        Premium = t.isPremium,
                        UserHasPlayed = t.userHasPlayed,
                        UserLastPlayed = t.userLastPlayed,
                        Favorite = userService.Preferences?.CheckFavorite(ContentTypes.WorkoutTypes.Trainer, t.id) ?? false,
                        FileSHA1 = t.sha1Midi,
                        PunchGaps = t.gaps,
                    }
                    );
                }
                return contentList;
            }

            // Same mapping as Trainer, differing only in the response class and the WorkoutType
            // tag passed to the favourite check.
            if (type == ContentTypes.WorkoutTypes.Sparring)
            {
                var trackList = await DeserializeJsonAsync<SparringSessionList>(contentStream).ConfigureAwait(false);

                foreach (var t in trackList.tracks)
                {
                    contentList.Add(new Content()
                    {
                        WorkoutType = ContentTypes.WorkoutTypes.Sparring,
                        Id = t.id,
                        Endpoint = t.itemId,
                        Intensity = t.difficulty,
                        Name = t.displayName,
                        Artist = t.trainerName,
                        ArtistID = t.trainerId,
                        Genres = t.genres,
                        Description = new WorkoutDescription(t.description, t.equipment, t.music),
                        Published = DateTime.Parse(t.publishedDate),
                        LengthSeconds = t.lengthInSeconds,
                        ImageURL = t.imageUrl,
                        VideoURL = t.url,
                        Premium = t.isPremium,
                        UserHasPlayed = t.userHasPlayed,
                        UserLastPlayed = t.userLastPlayed,
                        Favorite = userService.Preferences?.CheckFavorite(ContentTypes.WorkoutTypes.Sparring, t.id) ?? false,
                        FileSHA1 = t.sha1Midi,
                        PunchGaps = t.gaps
                    });
                }
                return contentList;
            }

            // Build-and-restore items arrive under content rather than tracks and carry no item
            // id, file hash or gap data, so Endpoint, FileSHA1 and PunchGaps keep their defaults.
            if (type == ContentTypes.WorkoutTypes.BuildAndRestore)
            {
                var trackList = await DeserializeJsonAsync<BuildRestoreList>(contentStream).ConfigureAwait(false);

                foreach (var t in trackList.content)
                {
                    contentList.Add(new Content()
                    {
                        WorkoutType = ContentTypes.WorkoutTypes.BuildAndRestore,
                        Id = t.id,
                        Name = t.displayName,
                        Artist = t.trainerName,
                        ArtistID = t.trainerId,
                        Genres = t.genres,
                        Intensity = t.difficulty,
                        Description = new WorkoutDescription(t.description, t.equipment, t.music),
                        Published = DateTime.Parse(t.publishedDate),
                        LengthSeconds = t.lengthInSeconds,
                        ImageURL = t.imageUrl,
                        VideoURL = t.url,
                        Premium = t.isPremium,
                        UserHasPlayed = t.userHasPlayed,
                        UserLastPlayed = t.userLastPlayed,
                        Favorite = userService.Preferences?.CheckFavorite(ContentTypes.WorkoutTypes.BuildAndRestore, t.id) ?? false,


                    });
                }
                return contentList;
            }

            // Orientation videos use coverArtUrl and videoUrl, have no trainer, genre, intensity
            // or favourite data, and are always marked non-premium.
            if (type == ContentTypes.WorkoutTypes.Orientation)
            {
                var trackList = await DeserializeJsonAsync<IntroVideoList>(contentStream).ConfigureAwait(false);

                foreach (var t in trackList.introContentItems)
                {
                    contentList.Add(new Content()
                    {
                        WorkoutType = ContentTypes.WorkoutTypes.Orientation,
                        Id = t.id,
                        Name = t.displayName,
                        Published = DateTime.Parse(t.publishedDate),
                        LengthSeconds = t.lengthInSeconds,
                        ImageURL = t.coverArtUrl,
                        VideoURL = t.videoUrl,

                        UserHasPlayed = t.userHasPlayed,
                        Premium = false
                    });
                }
                return contentList;
            }


            // Songs nest the performer as t.artist, so Artist and ArtistID come from that object;
            // the file hash comes from sha1Lava and MaxDifficulty is set instead of Intensity.
            if (type == ContentTypes.WorkoutTypes.Song)
            {
                var trackList = await DeserializeJsonAsync<PunchTrackList>(contentStream).ConfigureAwait(false);
                foreach (var t in trackList.songs)
                {
                    contentList.Add(new Content()
                    {
                        WorkoutType = ContentTypes.WorkoutTypes.Song,
                        Id = t.id,
                        Endpoint = t.itemId,
                        Name = t.displayName,
                        Artist = t.artist.name,
                        ArtistID = t.artist.id,
                        Genres = t.genres,

                        Published = DateTime.Parse(t.publishedDate),
                        LengthSeconds = t.lengthInSeconds,
                        ImageURL = t.imageUrl,

                        Premium = t.isPremium,
                        UserHasPlayed = t.userHasPlayed,
                        UserLastPlayed = t.userLastPlayed,
                        Favorite = userService.Preferences?.CheckFavorite(ContentTypes.WorkoutTypes.Song, t.id) ?? false,
                        FileSHA1 = t.sha1Lava,
                        MaxDifficulty = t.maxDifficulty,
                    });
                }
                return contentList;
            }

            // Mitt drills map like trainer classes but leave PunchGaps unset.
            if (type == ContentTypes.WorkoutTypes.Mitt)
            {
                var trackList = await DeserializeJsonAsync<MittDrillList>(contentStream).ConfigureAwait(false);

                foreach (var t in trackList.tracks)
                {
                    contentList.Add(new Content()
                    {
                        WorkoutType = ContentTypes.WorkoutTypes.Mitt,
                        Id = t.id,
                        Endpoint = t.itemId,
                        Intensity = t.difficulty,
                        Name = t.displayName,
                        Artist = t.trainerName,
                        ArtistID = t.trainerId,
                        Genres = t.genres,
                        Description = new WorkoutDescription(t.description, t.equipment, t.music),
                        Published = DateTime.Parse(t.publishedDate),
                        LengthSeconds = t.lengthInSeconds,
                        ImageURL = t.imageUrl,
                        VideoURL = t.url,
                        Premium = t.isPremium,
                        UserHasPlayed = t.userHasPlayed,
                        UserLastPlayed = t.userLastPlayed,
                        Favorite = userService.Preferences?.CheckFavorite(ContentTypes.WorkoutTypes.Mitt, t.id) ?? false,
                        FileSHA1 = t.sha1Midi
                    });
                }
                return contentList;
            }
            // Types that have a URL but no branch above end here with null, the same result as the
            // early exit.
            return null;
        }

        /// <summary>
        /// Maps the type to a fixed filter path; Orientation and Song have none, so they log and
        /// return an empty list. A null parse result is also turned into an empty list, so callers
        /// get null from neither case.
        /// </summary>
        public async Task<List<Artist>> GetTrainers(ContentTypes.WorkoutTypes type)
        {
            var trainersEndpoint = string.Empty;

            if (type == ContentTypes.WorkoutTypes.Trainer)
                trainersEndpoint = "filters/trainers/trainer";

            if (type == ContentTypes.WorkoutTypes.Sparring)
                trainersEndpoint = "filters/trainers/sparring";

            if (type == ContentTypes.WorkoutTypes.BuildAndRestore)
                trainersEndpoint = "filters/trainers/build_and_restore";

            if (type == ContentTypes.WorkoutTypes.Mitt)
                trainersEndpoint = "filters/trainers/mitt";

            if (string.IsNullOrEmpty(trainersEndpoint))
            {
                Log.Error($"Can't get trainers for type {type}");
                return new List<Artist>();
            }

            var trainersStream = await GetAsync(trainersEndpoint).ConfigureAwait(false);

            var trainers = await DeserializeJsonAsync<List<Artist>>(trainersStream).ConfigureAwait(false);
            if (trainers == null)
            {
                Log.Error($"Can't deserialize trainers for type {type}");
                return new List<Artist>();
            }

            return trainers;
        }

        /// <summary>
        /// Uses the same filter path scheme as GetTrainers but also covers Song. The response is
        /// parsed with the Artist shape and each entry's name becomes one genre string, giving a
        /// flat list of names; unknown types and null parses both give an empty list.
        /// </summary>
        public async Task<List<string>> GetGenres(ContentTypes.WorkoutTypes type)
        {
            var genres = new List<string>();

            var trainersEndpoint = string.Empty;

            if (type == ContentTypes.WorkoutTypes.Trainer)
                trainersEndpoint = "filters/genres/trainer";

            if (type == ContentTypes.WorkoutTypes.Sparring)
                trainersEndpoint = "filters/genres/sparring";

            if (type == ContentTypes.WorkoutTypes.BuildAndRestore)
                trainersEndpoint = "filters/genres/build_and_restore";

            if (type == ContentTypes.WorkoutTypes.Song)
                trainersEndpoint = "filters/genres/song";

            if (type == ContentTypes.WorkoutTypes.Mitt)
                trainersEndpoint = "filters/genres/mitt";

            if (string.IsNullOrEmpty(trainersEndpoint))
            {
                Log.Error($"Can't get genres for type {type}");
                return new List<string>();
            }

            var g = await GetAsync(trainersEndpoint).ConfigureAwait(false);

            var trainers = await DeserializeJsonAsync<List<Artist>>(g).ConfigureAwait(false);
            if (trainers == null)
            {
                Log.Error($"Can't deserialize trainers for type {type}");
                return new List<string>();
            }
            foreach (var artist in trainers)
            {
                genres.Add(artist.name);
            }

            return genres;
        }

        /// <summary>
        /// Example: contentId 42 with default difficulty and followingOnly and maxResults 10 builds
        /// content/42/leaderboard?difficulty=0&amp;followingOnly=false&amp;maxResults=10; with
        /// maxResults null the last parameter is left off. A null parse returns an empty list.
        /// </summary>
        public async Task<List<LeaderboardUser>> GetLeaderboard(int contentId, int difficulty = 0, bool followingOnly = false, int? maxResults = null)
        {
            // The flag is written out by hand because bool.ToString gives capitalised True or
            // False.
            var leaderboardEndpoint = $"content/{contentId}/leaderboard?difficulty={difficulty}&followingOnly={(followingOnly == false ? "false" : "true")}";
            if (maxResults != null)
            {
                leaderboardEndpoint = leaderboardEndpoint + $"&maxResults={maxResults}";
            }
            var stream = await GetAsync(leaderboardEndpoint).ConfigureAwait(false);

            var leaderboard = await DeserializeJsonAsync<List<LeaderboardUser>>(stream).ConfigureAwait(false);
            if (leaderboard == null)
            {
                Log.Error($"Couldn't get leaderboard for contentId {contentId}");
                return new List<LeaderboardUser>();
            }
            return leaderboard;
        }

        /// <summary>
        /// Returns only the recommended part of the home payload; unlike the other methods, a null
        /// parse yields null here rather than an empty collection.
        /// </summary>
        public async Task<IEnumerable<HomeContent>> GetRecommendedBucket()
        {
            var stream = await GetAsync("content/home").ConfigureAwait(false);
            var homeContents = (await DeserializeJsonAsync<HomeContentList>(stream).ConfigureAwait(false))?.recommended;
            return homeContents;
        }
    }
}
