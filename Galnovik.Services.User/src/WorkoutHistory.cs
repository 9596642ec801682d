/*
 * Client for the workout, profile, calendar and challenge endpoints, built on ApiClientBase's GET,
 * POST and PUT calls and its JSON helpers. Four kinds of read are cached in fields and served from
 * there until forceRefresh is passed: the per-type workout lists, the current user's metrics and
 * profile, and the questionnaire; every other read goes to the network each time. Writes serialize
 * a request object to JSON and post or put it, and none of them updates those caches.
 * GetResultByID ties the pieces together by filling the per-type caches through GetAllWorkouts and
 * then searching them. When a GET yields no stream, most reads return an empty object or list
 * instead of null.
 */
using System;
using Galnovik.Api.Client;
using Galnovik.Services.Content;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Galnovik.Api.Models.Workouts;
using Galnovik.Api.Models;
using Serilog;

namespace Galnovik.Services.User
{
    public class WorkoutHistory : ApiClientBase
    {
        /// <summary>
        /// Supplies the current user's Uuid, which decides whether the metrics and profile calls
        /// may use their caches and who counts as "you" in win-loss tallies.
        /// </summary>
        private Account account;

        /// <summary>
        /// One cached list per workout type. Each stays null until GetWorkouts gets a non-null
        /// result for that type, and GetResultByID searches these fields directly.
        /// </summary>
        private List<WorkoutResult> trainerResults, sparringResults, quickplayResults, buildRestoreResults, freestyleResults, mittResults;
        /// <summary>
        /// Only the current user's metrics and profile are kept here; lookups for any other uuid
        /// are never stored.
        /// </summary>
        private UserMetrics cachedUserMetrics;
        private ProfileResponse cachedProfile;
        /// <summary>
        /// Cached questionnaire, replaced on each fetch that returns a stream.
        /// </summary>
        private ResponseClasses.QuestionnaireInfo cachedQuestions;

        public CommunityChallengeHistory ViewingHistory { get; set; }

        /// <summary>
        /// Internal, so instances are created inside this assembly and are bound to one Account for
        /// their lifetime.
        /// </summary>
        internal WorkoutHistory(Account a) : base()
        {
            this.account = a;
        }

        /// <summary>
        /// Returns the cached list for the type unless forceRefresh is set or nothing is cached
        /// yet. Otherwise it fetches from the type's history URL and stores the result in the
        /// matching field. A type the switch doesn't list is always fetched and never cached.
        /// </summary>
        public async Task<IList<WorkoutResult>> GetWorkouts(ContentTypes.WorkoutTypes workoutType, bool forceRefresh = false, DateTime? startDate = null, DateTime? endDate = null)
        {
            List<WorkoutResult> listInQuestion = null;
            switch (workoutType)
            {
                case ContentTypes.WorkoutTypes.TRAINER: listInQuestion = trainerResults; break;
                case ContentTypes.WorkoutTypes.SPARRING: listInQuestion = sparringResults; break;
                case ContentTypes.WorkoutTypes.QUICKPLAY: listInQuestion = quickplayResults; break;
                case ContentTypes.WorkoutTypes.BUILD_RESTORE: listInQuestion = buildRestoreResults; break;
                case ContentTypes.WorkoutTypes.FREESTYLE: listInQuestion = freestyleResults; break;
                case ContentTypes.WorkoutTypes.MITT: listInQuestion = mittResults; break;
            }
            // The cache key is the workout type alone. The dates take no part, so a list fetched
            // for one range is returned for any later range unless forceRefresh is set.
            if (listInQuestion != null && !forceRefresh)
            {
                return listInQuestion;
            }

            // Go over the network to request the data
            String publishedItemsEndpointUrl = ContentTypes.ToHistoryURL(workoutType);
            // Dates go out in round-trip ISO 8601 form. With only an end date the query starts
            // with "?end=…"; with both it becomes "?start=…&end=…".
            if (startDate.HasValue)
            {
                publishedItemsEndpointUrl += $"?start={startDate:o}";
            }
            if (endDate.HasValue)
            {
                publishedItemsEndpointUrl += $"{(startDate.HasValue ? "&" : "?")}end={endDate:o}";
            }
            Stream stream = await this.GetAsync(publishedItemsEndpointUrl).ConfigureAwait(false);

            // With no stream, an empty list is returned and the cache is left as it was, so a
            // later call without forceRefresh can still get the older list.
            if (stream == null)
            {
                return new List<WorkoutResult>();
            }

            var results = (await this.DeserializeJsonAsync<Api.Models.Workouts.WorkoutResultsResponse>(stream).ConfigureAwait(false))?.workouts;
            // A null result never overwrites the cache, so an earlier list survives a fetch that
            // failed to deserialize.
            if (results != null)
            {
                switch(workoutType)
                {
                    case ContentTypes.WorkoutTypes.TRAINER: trainerResults = results; break;
                    case ContentTypes.WorkoutTypes.SPARRING: sparringResults = results; break;
                    case ContentTypes.WorkoutTypes.QUICKPLAY: quickplayResults = results; break;
                    case ContentTypes.WorkoutTypes.BUILD_RESTORE: buildRestoreResults = results; break;
                    case ContentTypes.WorkoutTypes.FREESTYLE: freestyleResults = results; break;
                    case ContentTypes.WorkoutTypes.MITT: mittResults = results; break;
                }
            }
            // Falls back first to the previously cached list and then to an empty list, so callers
            // never receive null.
            return results ?? listInQuestion ?? new List<WorkoutResult>();
        }

        /// <summary>
        /// Every request is started before any is awaited, so the fetches run concurrently. Each
        /// one also fills its per-type cache field as a side effect.
        /// </summary>
        public async Task<AllWorkouts> GetAllWorkouts(bool forceRefresh = false, DateTime? startDate = null, DateTime? endDate = null)
        {
            var getTrainerSessionsTask = GetWorkouts(ContentTypes.WorkoutTypes.TRAINER, forceRefresh, startDate, endDate);
            var getSparringSessionsTask = GetWorkouts(ContentTypes.WorkoutTypes.SPARRING, forceRefresh, startDate, endDate);
            var getQuickplayWorkoutsTask = GetWorkouts(ContentTypes.WorkoutTypes.QUICKPLAY, forceRefresh, startDate, endDate);
            var getBuildAndRestoreWorkoutsTask = GetWorkouts(ContentTypes.WorkoutTypes.BUILD_RESTORE, forceRefresh, startDate, endDate);
            var getFreestyleWorkoutsTask = GetWorkouts(ContentTypes.WorkoutTypes.FREESTYLE, forceRefresh, startDate, endDate);
            // MITT history is requested only when IsVR is set; otherwise mittResults comes back as
            // null, not as an empty list.
            var getMittWorkoutsTask = ApiClientBase.IsVR? GetWorkouts(ContentTypes.WorkoutTypes.MITT, forceRefresh, startDate, endDate): null;

            // The awaits run one after another, but the tasks are already in flight, so the total
            // time is roughly that of the slowest request.
            AllWorkouts allWorkouts = new AllWorkouts()
            {
                trainerResults = await getTrainerSessionsTask,
                sparringResults = await getSparringSessionsTask,
                quickplayResults = await getQuickplayWorkoutsTask,
                buildRestoreResults = await getBuildAndRestoreWorkoutsTask,
                freestyleResults = await getFreestyleWorkoutsTask,
                mittResults = ApiClientBase.IsVR? await getMittWorkoutsTask: null
        };
            return allWorkouts;
        }

        /// <summary>
        /// Plain holder for the per-type lists that GetAllWorkouts returns.
        /// </summary>
        public class AllWorkouts
        {
            public IList<WorkoutResult> trainerResults, sparringResults, quickplayResults, buildRestoreResults, freestyleResults, mittResults;
        }

        /// <summary>
        /// Each save posts the request as JSON to "workouts/&lt;type&gt;/&lt;contentId&gt;" and
        /// deserializes the reply. Saving doesn't touch the cached lists, so GetWorkouts needs
        /// forceRefresh to show the new workout.
        /// </summary>
        public async Task<AddWorkoutResponse> SaveTrainerWorkout(string contentId, AddTrainerWorkoutRequest request)
        {
            string requestUrl = "workouts/trainer/" + contentId;
            string bodyJSON = await ApiClientBase.SerializeJson(request).ConfigureAwait(false);
            Stream jsonStream = await this.PostAsync(requestUrl, bodyJSON).ConfigureAwait(false);
            return await this.DeserializeJsonAsync<Api.Models.Workouts.AddWorkoutResponse>(jsonStream).ConfigureAwait(false);
        }

        public async Task<AddWorkoutResponse> SaveQuickplayWorkout(string contentId, AddQuickplayWorkoutRequest request)
        {
            string requestUrl = "workouts/quickplay/" + contentId;
            string bodyJSON = await ApiClientBase.SerializeJson(request).ConfigureAwait(false);
            Stream jsonStream = await this.PostAsync(requestUrl, bodyJSON).ConfigureAwait(false);
            return await this.DeserializeJsonAsync<Api.Models.Workouts.AddWorkoutResponse>(jsonStream).ConfigureAwait(false);
        }
        public async Task<AddWorkoutResponse> SaveSparringSession(string contentId, AddSparringSessionRequest request)
        {
            string requestUrl = "workouts/sparring/" + contentId;
            string bodyJSON = await ApiClientBase.SerializeJson(request).ConfigureAwait(false);
            Stream jsonStream = await this.PostAsync(requestUrl, bodyJSON).ConfigureAwait(false);
            return await this.DeserializeJsonAsync<Api.Models.Workouts.AddWorkoutResponse>(jsonStream).ConfigureAwait(false);
        }

        public async Task<AddWorkoutResponse> SaveBuildAndRestoreWorkout(string contentId, AddBuildAndRestoreWorkoutRequest request)
        {
            string requestUrl = "workouts/build_and_restore/" + contentId;
            string bodyJSON = await ApiClientBase.SerializeJson(request).ConfigureAwait(false);
            Stream jsonStream = await this.PostAsync(requestUrl, bodyJSON).ConfigureAwait(false);
            return await this.DeserializeJsonAsync<AddWorkoutResponse>(jsonStream).ConfigureAwait(false);
        }

        /// <summary>
        /// Same post-and-deserialize pattern as the workout saves, but it targets the intro path
        /// and reads an AddIntroVideoResponse.
        /// </summary>
        public async Task<AddIntroVideoResponse> SaveIntroVideo(string contentId, AddIntroVideoRequest request)
        {
            string requestUrl = "workouts/intro/" + contentId;
            string bodyJSON = await ApiClientBase.SerializeJson(request).ConfigureAwait(false);
            Stream jsonStream = await this.PostAsync(requestUrl, bodyJSON).ConfigureAwait(false);
            return await this.DeserializeJsonAsync<AddIntroVideoResponse>(jsonStream).ConfigureAwait(false);
        }

        public async Task<AddWorkoutResponse> SaveFreestyleWorkout(AddFreestyleWorkoutRequest request)
        {
            // We don't include the content id since the workout is not in response to any published workout.
            string requestUrl = "workouts/freestyle";
            string bodyJSON = await ApiClientBase.SerializeJson(request).ConfigureAwait(false);
            Stream jsonStream = await this.PostAsync(requestUrl, bodyJSON).ConfigureAwait(false);
            return await DeserializeJsonAsync<AddWorkoutResponse>(jsonStream).ConfigureAwait(false);
        }

        public async Task<AddWorkoutResponse> SaveMittWorkout(string contentId, AddMittWorkoutRequest request)
        {
            string requestUrl = "workouts/mitt/" + contentId;
            string bodyJSON = await ApiClientBase.SerializeJson(request).ConfigureAwait(false);
            Stream jsonStream = await this.PostAsync(requestUrl, bodyJSON).ConfigureAwait(false);
            return await this.DeserializeJsonAsync<AddWorkoutResponse>(jsonStream).ConfigureAwait(false);
        }
        /// <summary>
        /// An empty uuid means the current user. Only the current user's metrics are served from
        /// and written to the cache; any other uuid is fetched every time.
        /// </summary>
        public async Task<UserMetrics> GetUserMetrics(bool forceRefresh = false, string uuid = "")
        {
            if (uuid == "") {
                uuid = account.CurrentUser.Uuid;
            }
            // For example, with another user's uuid the cache is skipped even when forceRefresh is
            // false.
            if (cachedUserMetrics != null && !forceRefresh && uuid == account.CurrentUser.Uuid) return cachedUserMetrics;
            string publishedItemsEndpointUrl = "profiles/" + uuid + "/metrics";
            Stream stream = await this.GetAsync(publishedItemsEndpointUrl).ConfigureAwait(false);
            if (stream == null)
            {
                return new UserMetrics();
            }
            // The assignment inside the return stores the metrics and returns them in one step,
            // for the current user only.
            if (uuid == account.CurrentUser.Uuid) {
                return (cachedUserMetrics = await this.DeserializeJsonAsync<UserMetrics>(stream).ConfigureAwait(false));
            }
            return await this.DeserializeJsonAsync<UserMetrics>(stream).ConfigureAwait(false);
        }

        /// <summary>
        /// Follows the same rules as GetUserMetrics: an empty uuid means the current user, and only
        /// that user's profile is cached.
        /// </summary>
        public async Task<ProfileResponse> GetProfile(bool forceRefresh = false, string uuid = "")
        {
            if (uuid == "") {
                uuid = account.CurrentUser.Uuid;
            }
            if (cachedProfile != null && !forceRefresh && uuid == account.CurrentUser.Uuid) return cachedProfile;
            string publishedItemsEndpointUrl = "profiles/" + uuid;
            Stream stream = await this.GetAsync(publishedItemsEndpointUrl).ConfigureAwait(false);
            if (stream == null)
            {
                return new ProfileResponse();
            }
            if (uuid == account.CurrentUser.Uuid)
            {
                return (cachedProfile = await this.DeserializeJsonAsync<ProfileResponse>(stream).ConfigureAwait(false));

            }
            return await this.DeserializeJsonAsync<ProfileResponse>(stream).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the bare "profiles" endpoint, which takes no uuid. The result is cached with no
        /// user check; a missing stream gives a fresh empty object that is not cached.
        /// </summary>
        public async Task<ResponseClasses.QuestionnaireInfo> GetQuestionnaire(bool forceRefresh = false)
        {
            if (cachedQuestions != null && !forceRefresh) return cachedQuestions;
            string publishedItemsEndpointUrl = "profiles";
            Stream stream = await this.GetAsync(publishedItemsEndpointUrl).ConfigureAwait(false);
            if (stream == null)
            {
                return new ResponseClasses.QuestionnaireInfo();
            }
            return (cachedQuestions = await this.DeserializeJsonAsync<ResponseClasses.QuestionnaireInfo>(stream).ConfigureAwait(false));
        }

        /// <summary>
        /// Unlike GetWorkouts, the calendar query sends dates in day-only yyyy-MM-dd form. The
        /// result is never cached.
        /// </summary>
        public async Task<List<String>> GetCalendar(DateTime? startDate = null, DateTime? endDate = null)
        {
            string publishedItemsEndpointUrl = "profiles/calendar";
            if (startDate.HasValue)
            {
                publishedItemsEndpointUrl += $"?start={startDate:yyyy-MM-dd}";
            }
            if (endDate.HasValue)
            {
                publishedItemsEndpointUrl += $"{(startDate.HasValue ? "&" : "?")}end={endDate:yyyy-MM-dd}";
            }
            Stream stream = await this.GetAsync(publishedItemsEndpointUrl).ConfigureAwait(false);
            if (stream == null)
            {
                return new List<string>();
            }
            return await this.DeserializeJsonAsync<List<string>>(stream).ConfigureAwait(false);
        }

        /// <summary>
        /// Hands back the raw response stream without deserializing it; the caller reads the data
        /// and decides what to do with the stream.
        /// </summary>
        public async Task<Stream> GetSocialImage(string requestUrl)
        {
            return (await this.GetAsync(requestUrl, null, false).ConfigureAwait(false));
        }

        /// <summary>
        /// Each query parameter checks whether the URL already contains "?" to pick "?" or "&amp;",
        /// so any mix of optional parameters builds a valid query. For example, a start date plus
        /// onlyFollowing plus a COMPLETED filter gives
        /// "challenges/p2p?start=&lt;day&gt;&amp;onlyFollowing=true&amp;status=COMPLETED".
        /// </summary>
        public async Task<GetMatchResponse> GetMatches(DateTime? startDate = null, DateTime? endDate = null, bool onlyFollowing = false, List<ChallengeStatus> filters = null)
        {
            string publishedItemsEndpointUrl = "challenges/p2p";
            string q = "";

            if (startDate.HasValue)
            {
                publishedItemsEndpointUrl += $"?start={startDate:yyyy-MM-dd}";
            }
            if (endDate.HasValue)
            {
                publishedItemsEndpointUrl += $"{(publishedItemsEndpointUrl.Contains("?") ? "&" : "?")}end={endDate:yyyy-MM-dd}";
            }
            if (onlyFollowing) {
                publishedItemsEndpointUrl += $"{(publishedItemsEndpointUrl.Contains("?") ? "&" : "?")}onlyFollowing=true";
            }
            // Filters are sent by their enum names, joined with commas; for example, COMPLETED and
            // Waiting become "status=COMPLETED,Waiting". An empty list adds no status parameter.
            if (filters != null) {
                string s = "";
                foreach(var f in filters) {
                    s += $"{(!string.IsNullOrEmpty(s) ? "," : "")}{f}";
                }
                if (!String.IsNullOrEmpty(s)) {
                    publishedItemsEndpointUrl += $"{(publishedItemsEndpointUrl.Contains("?") ? "&" : "?")}status={s}";
                }
            }
            Stream stream = await this.GetAsync(publishedItemsEndpointUrl + q).ConfigureAwait(false);
            if (stream == null)
            {
                return new GetMatchResponse();
            }
            return await this.DeserializeJsonAsync<GetMatchResponse>(stream).ConfigureAwait(false);
        }

        /// <summary>
        /// The match is posted and the response stream is discarded; nothing is returned to the
        /// caller.
        /// </summary>
        public async Task CreateNewMatch(CreateMatchRequest request)
        {
            string requestUrl = "challenges/p2p";
            string bodyJSON = await ApiClientBase.SerializeJson(request).ConfigureAwait(false);
            await this.PostAsync(requestUrl, bodyJSON).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the update as a PUT. If the reply can't be deserialized, an empty Match is
        /// returned instead of the exception being raised.
        /// </summary>
        public async Task<Match> UpdateMatch(UpdateMatchRequest request)
        {
            string requestUrl = "challenges/p2p";
            string bodyJSON = await ApiClientBase.SerializeJson(request).ConfigureAwait(false);
            Stream r = await this.PutAsync(requestUrl, bodyJSON).ConfigureAwait(false);
            try
            {
               return await this.DeserializeJsonAsync<Match>(r).ConfigureAwait(false);
            } catch (Exception) {
                return new Match {};
            }
        }

        /// <summary>
        /// Counts of finished matches won by each side, as filled in by GetWinLossRecord.
        /// </summary>
        public class WinLossRecord {
            public int YourWins;
            public int TheirWins;
        }
        /// <summary>
        /// Fetches every completed match with no date limit and tallies only those that involve
        /// theirUuid.
        /// </summary>
        public async Task<WinLossRecord> GetWinLossRecord(string theirUuid) {
            var record = new WinLossRecord();
            var standardGetMatchesFilter = new List<ChallengeStatus>{ChallengeStatus.COMPLETED};
            var result = await GetMatches(filters: standardGetMatchesFilter);
            foreach(var entry in result.challenges) {
                if (entry.Involves(theirUuid)) {
                    // A match whose winnerUuid is neither player's, or is null, is counted for
                    // neither side.
                    if (entry.winnerUuid == account.CurrentUser.Uuid) {
                        record.YourWins++;
                    } else if (entry.winnerUuid == theirUuid) {
                        record.TheirWins++;
                    }
                }
            }
            return record;
        }

        /// <summary>
        /// Results are ordered by the first result's percentComplete in ascending order, with
        /// missing or empty results counting as 0, then by endAt, then by challengeTypeId. For
        /// example, a challenge with no results sorts before one at 50 percent.
        /// </summary>
        public async Task<List<CommunityChallenge>> GetActiveCommunityChallenges()
        {
            string publishedItemsEndpointUrl = "challenges/community/active";
            Stream stream = await this.GetAsync(publishedItemsEndpointUrl).ConfigureAwait(false);
            if (stream == null)
            {
                return new List<CommunityChallenge>();
            }
            return (await this.DeserializeJsonAsync<List<CommunityChallenge>>(stream).ConfigureAwait(false)).OrderBy(x => (x.results == null || x.results.Count<=0) ? 0 : x.results[0].percentComplete).ThenBy(x => x.endAt).ThenBy(x => x.challengeTypeId).ToList();
        }

        /// <summary>
        /// Returns the server's order unchanged, with no sorting as in the active list.
        /// </summary>
        public async Task<List<CommunityChallenge>> GetCompletedCommunityChallenges()
        {
            string publishedItemsEndpointUrl = "challenges/community/completed";
            Stream stream = await this.GetAsync(publishedItemsEndpointUrl).ConfigureAwait(false);
            if (stream == null)
            {
                return new List<CommunityChallenge>();
            }
            return await this.DeserializeJsonAsync<List<CommunityChallenge>>(stream).ConfigureAwait(false);
        }

        /// <summary>
        /// Difficulty always opens the query, so the later parameters always start with "&amp;".
        /// maxResults defaults to 7, and passing null leaves it out so the server decides.
        /// </summary>
        public async Task<CommunityChallenge> GetSpecificCommunityChallenge(int id, int difficulty, int? maxResults=7, bool onlyFollowing=false)
        {
            string publishedItemsEndpointUrl = $"challenges/community/{id}?difficulty={difficulty}";
            if (maxResults != null) {
                publishedItemsEndpointUrl += $"&maxResults={maxResults}";
            }
            // This endpoint's parameter is "followingOnly", while GetMatches sends
            // "onlyFollowing".
            if (onlyFollowing) {
                publishedItemsEndpointUrl += $"&followingOnly=true";
            }
            Stream stream = await this.GetAsync(publishedItemsEndpointUrl).ConfigureAwait(false);
            if (stream == null)
            {
                return new CommunityChallenge();
            }
            return await this.DeserializeJsonAsync<CommunityChallenge>(stream).ConfigureAwait(false);
        }

        /// <summary>
        /// PUTs the round's workout ids as JSON and ignores the reply.
        /// </summary>
        public async Task CompleteRound(int id, CompleteRoundRequest workoutIds)
        {
            string requestUrl = $"challenges/community/{id}/complete";
            string jsonBody = await ApiClientBase.SerializeJson(workoutIds).ConfigureAwait(false);
            await this.PutAsync(requestUrl, jsonBody).ConfigureAwait(false);
        }
        /// <summary>
        /// PUTs with no body and returns the updated challenge.
        /// </summary>
        public async Task<CommunityChallenge> JoinCompletionChallenge(int id) {
            string requestUrl = $"challenges/community/{id}/join";
            Stream stream = await this.PutAsync(requestUrl, null).ConfigureAwait(false);
            // Unlike the other reads in this class, a missing stream here gives null, not an empty
            // object.
            if (stream == null) {
                return null;
            }
            return await this.DeserializeJsonAsync<CommunityChallenge>(stream).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads or refreshes the per-type caches, then searches the cached fields rather than the
        /// value GetAllWorkouts returns. When a fetch gives no stream, its field keeps its earlier
        /// list or stays null, and null lists are skipped.
        /// </summary>
        public async Task<WorkoutResult> GetResultByID(int workoutId, bool forceRefresh = false)
        {
            // This call sits outside the try, so its exceptions reach the caller and are not
            // logged here.
            await GetAllWorkouts(forceRefresh);
            try {
                // Types are searched in a fixed order (trainer, sparring, quickplay,
                // build/restore, freestyle, then MITT), and the first match wins. The loop bound
                // of 6 or 5 includes MITT only when IsVR is set.
                for (int i = 0; i < (ApiClientBase.IsVR ? 6 : 5); i++)
                {
                    List<WorkoutResult> results = null;
                    switch (i)
                    {
                        case 0:
                            results = trainerResults;
                            break;
                        case 1:
                            results = sparringResults;
                            break;
                        case 2:
                            results = quickplayResults;
                            break;
                        case 3:
                            results = buildRestoreResults;
                            break;
                        case 4:
                            results = freestyleResults;
                            break;
                        case 5:
                            results = mittResults;
                            break;
                    }
                    var w = results?.Find((WorkoutResult a) =>
                  {
                      return a.workoutId == workoutId;
                  });
                    if (w != null)
                        return w;
                }
            } catch (Exception e) {
                // Errors from the search are logged and end in the same null result as "not
                // found".
                Log.Error(e, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Toggles a workout between hidden and shown by its id in the path; hide defaults to true.
        /// The call sends no body and ignores the reply.
        /// </summary>
        public async Task WorkoutVisibility(int workoutId, bool hide = true)
        {
            string requestUrl = $"workouts/{(hide ? "hide" : "unhide")}/{workoutId}";
            await this.PutAsync(requestUrl).ConfigureAwait(false);
        }
    }
}
