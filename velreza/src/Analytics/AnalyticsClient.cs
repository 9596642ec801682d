/*
 * Sends app usage events to Segment from a static class that is never instantiated. Event methods
 * build a property dictionary (or pass null) and hand it to Track or Screen. Those merge in the
 * time, device and source values from getGlobalProperties and use getUserId to choose between a
 * known user ID and an anonymous one. InitalizeClient must run and userService must be assigned
 * before any event, because every send goes through Segment.Analytics.Client and getUserId reads
 * userService. Shared static state links the calls: Identify switches later events to the user-ID
 * path, and ContentStarted records the start time that the completion events report.
 */
using Galnovik.Api.Client;
using Galnovik.Services;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Galnovik.Services.User.Authentication;
using velreza.Infrastructure;
using Prism.Navigation;
using Segment;
using Segment.Model;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.Analytics
{

	public class AnalyticsClient
	{

		private static bool initialized = false;
		/// <summary>
		/// Selects the ID path in Track and Screen: false sends getUserId as the anonymous ID, true
		/// sends it as the user ID. Identify is the only method that sets it.
		/// </summary>
		private static bool authenticated = false;
		/// <summary>
		/// Random GUID created on the first getUserId call made without a signed-in user who has an
		/// email, then reused for the life of the process, so all anonymous events share one ID.
		/// </summary>
		private static string userId;
		/// <summary>
		/// Set to the UTC start of content by ContentStarted and reported in round-trip "o" format
		/// by FreestyleCompleted and ContentCompleted; until ContentStarted runs it holds
		/// DateTime.MaxValue.
		/// </summary>
		private static DateTime startTime = DateTime.MaxValue;
		/// <summary>
		/// Maps a numeric song difficulty to a name by position: 0 is Easy, 1 Medium, 2 Hard. Any
		/// other value casts to an unnamed member whose ToString is the number itself.
		/// </summary>
		enum Difficulties
		{
			Easy,
			Medium,
			Hard
		}
		/// <summary>
		/// Supplies the current account and preferences; it must be assigned before any event is
		/// sent, because getUserId and several event methods dereference it without a null check.
		/// </summary>
		public static IUserService userService;
		/// <summary>
		/// Private so the class is used only through its static members.
		/// </summary>
		private AnalyticsClient()
		{

		}

		/// <summary>
		/// Sets up the shared Segment client with asynchronous sending enabled; Track, Screen and
		/// Identify all use Segment.Analytics.Client, so this has to run first.
		/// </summary>
		public static void InitalizeClient()
		{
			if (!initialized)
			{
				Segment.Analytics.Initialize("YOUR_SEGMENT_WRITE_KEY", new Config().SetAsync(true));
			}

		}

		/// <summary>
		/// The local userId shadows the static field and stays empty for anonymous sends; in that
		/// case the ID travels as the anonymous ID in Options instead.
		/// </summary>
		internal static void Track(string eventName, IDictionary<string, object> properties)
		{
			string userId = "";
			var options = new Options();
			if (authenticated)
			{
				userId = getUserId();
			} else
            {
				options.SetAnonymousId(getUserId());
			}

			var time = System.DateTime.Now;
			// Merges caller properties with the global ones into a new dictionary, and null
			// properties yield just the global set. A caller key equal to a global key such as
			// "time" or "source" makes ToDictionary throw ArgumentException.
			properties = ConcatProperties(properties,getGlobalProperties());

			Segment.Analytics.Client.Track(userId, eventName, properties, options);
		}

		/// <summary>
		/// Uses the same ID choice as Track; null properties are replaced by an empty dictionary
		/// before merging, and category defaults to the empty string.
		/// </summary>
		internal static void Screen(string name, IDictionary<string, object> properties = null, string category = "")
        {
			string userId = "";
			var options = new Options();
			if (authenticated)
			{
				userId = getUserId();
			}
			else
			{
				options.SetAnonymousId(getUserId());
			}
			if (properties == null)
            {
				properties = new Dictionary<string, object>();
            }
			properties = ConcatProperties(properties, getGlobalProperties());
			Segment.Analytics.Client.Screen(userId, name, category, properties, options);
        }
 
        /// <summary>
        /// fromBackground is false for a cold start and true when SubscribeToAppSleep sees the app
        /// wake.
        /// </summary>
        internal static void AppOpened(bool fromBackground = false)
        {
			Track("Application Opened", new Dictionary<string, object>
			{
				{"version",VersionTracking.CurrentVersion },
				{"build",VersionTracking.CurrentBuild },
				{ "fromBackground", fromBackground},
				{ "deviceIdiom", Device.Idiom.ToString() }
			});
        }

		private static void AppBackgrounded()
		{
			Track("Application Backgrounded", new Dictionary<string, object>
			{
				{"version",VersionTracking.CurrentVersion },
				{"build",VersionTracking.CurrentBuild }
			});
		}

		/// <summary>
		/// Converts a view-model type name to a screen name and sends a screen view that carries
		/// only the global properties.
		/// </summary>
		internal static void TrackScreen(string name, INavigationParameters parameters)
        {
			Screen(GetSegmentScreenName(name, parameters));
        }

		/// <summary>
		/// Strips every "ViewModel" occurrence, so "TrackSelectViewModel" becomes "TrackSelect".
		/// The two selection screens are then renamed by the current game type, for example
		/// "PunchTrackSelect" for any type other than Thumboxer.
		/// </summary>
		public static String GetSegmentScreenName(string name, INavigationParameters parameters)
		{
			name = name.Replace("ViewModel", "");
			switch (name)
			{
				case "TrackSelect":
					name = Galnovik.PlaybackService.gameType != ContentTypes.WorkoutTypes.Thumboxer ? "PunchTrackSelect" : "ThumboxerTrackSelect";
					break;
				case "WorkoutSelect":

					name = ContentTypes.ToString(Galnovik.PlaybackService.gameType) + "WorkoutSelect";
					break;
			}
			return name;
		}


		/// <summary>
		/// Returns the account Uuid when there is a current user with a non-null email; otherwise
		/// returns the cached random GUID, creating it on first use. Before sign-in, two calls
		/// return the same GUID; after sign-in with an email, the Uuid is returned instead.
		/// </summary>
		private static string getUserId()
		{
			if (userService.Account.CurrentUser == null || userService.Account.CurrentUser.Email == null)
			{
				if (userId == null)
				{
					userId = Guid.NewGuid().ToString();
				}
				return userId;
			}
			return userService.Account.CurrentUser.Uuid;
		}


		/// <summary>
		/// Each true pushed to the subject sends Application Backgrounded and each false sends
		/// Application Opened with fromBackground set, so one subscription covers both directions.
		/// </summary>
		internal static void SubscribeToAppSleep(Subject<bool> asleep)
		{
			asleep.Subscribe(x =>
			{
				if (x)
				{
					AppBackgrounded();
				}
				else
				{
					AppOpened(true);
				}
			});
		}


		/// <summary>
		/// These properties go into every Track, Screen and Identify payload and are computed from
		/// the local clock at call time. At 14:05 local time, "time" is the integer 14 parsed from
		/// the two-digit hour. dayOfWeek and monthOfYear are full names in the current culture,
		/// year is a four-digit string, and timeZoneOffset is the UTC offset as TimeSpan text such
		/// as "-05:00:00".
		/// </summary>
		internal static Dictionary<string, object> getGlobalProperties()
		{
			DateTime localDate = DateTime.Now;
			Dictionary<string, object> props =new Dictionary<string, object> (

				
			)
			{
				{"time", int.Parse(localDate.ToString("HH"))},
				{"dayOfWeek",localDate.ToString("dddd")},
				{"monthOfYear",localDate.ToString("MMMM")},
				{"year",localDate.ToString("yyyy") },
				{"timeZoneOffset",new DateTimeOffset(localDate).Offset.ToString() },
				{"deviceType",ApiClientBase.DeviceType.ToString()},
				{"source","app"}

			};


			return props;
		}


		/// <summary>
		/// Setting authenticated first makes every later Track and Screen send getUserId as the
		/// user ID. The traits are the global properties plus profile fields; the two key sets do
		/// not overlap, so the merge cannot hit a duplicate key.
		/// </summary>
		internal static void Identify(UserAccount user)
		{
			authenticated = true;
			
			Segment.Analytics.Client.Identify(getUserId(),ConcatProperties(getGlobalProperties(),
				new Dictionary<string, object>
				{
					{"email", user.Email},
					{ "firstName",user.FirstName},
					{ "lastName",user.LastName},
					{ "displayName",user.DisplayName},
					{"deviceIdiom", Device.Idiom.ToString()},
					{"appVersion",AppVersion.VersionNumber }
				}
			));
		}


		/// <summary>
		/// deselected picks the event name. selectedSongs is enumerated once by Count and again
		/// when the lazily built tracksList is read, so it must be a sequence that can be
		/// enumerated more than once.
		/// </summary>
		internal static void TrackSelected(IEnumerable<SongSelection> selectedSongs, string selectionTime, bool deselected)
        {
			Track(deselected ? "Track Deselected" : "Track Selected", new Dictionary<string, object>
				{
					{"tracksList", SongsToMetadata(selectedSongs) },
					{"tracksCount", selectedSongs.Count() },
					{"tracksClockTime",selectionTime },
					{"currentScreen", GalnovikViewModelBase.CurrentPageName }
			});
        }

		internal static void PlayTracksHit(IEnumerable<SongSelection> selectedSongs, string selectionTime)
		{
			Track("Play Tracks Hit", new Dictionary<string, object>
				{
					{"tracksList", SongsToMetadata(selectedSongs) },
					{"tracksCount", selectedSongs.Count() },
					{"tracksClockTime",selectionTime }
			}
			);
		}


		/// <summary>
		/// Converts each selection with SongToMetadata through a deferred Select, so conversion
		/// happens when the result is enumerated, for example by First in the content methods. If
		/// building the query throws, as Select does with ArgumentNullException for a null
		/// selectedSongs, the error is logged. A single placeholder entry is then returned, with
		/// trackName "unknown" and the exception message.
		/// </summary>
		private static IEnumerable<Dictionary<string, object>> SongsToMetadata(IEnumerable<SongSelection> selectedSongs)
        {
			Exception e = null;
            try
            {
				return selectedSongs.Select(song =>
				{

					return SongToMetadata(song);
				});
			} catch(Exception ex)
            {
				Log.Error(ex, ex.Message);
				e = ex;
            }
            return new List<Dictionary<string, object>>
            {
				new Dictionary<string,object>
                {
					{ "trackName", "unknown" },
					{ "error", e.Message }
				}
            };
        }

		/// <summary>
		/// Null-conditional access means a null song or track yields null values rather than an
		/// exception.
		/// </summary>
		private static Dictionary<string, object> SongToMetadata(SongSelection song)
        {
			var dict = new Dictionary<string, object>
					{
						{ "trackId",song?.Track?.Id },
						{ "trackName",song?.Track?.Name },
						{ "trackArtist",song?.Track?.Artist },
						{ "trackGenres",song?.Track?.Genres },
					};
			dict.Add("trackPublished", song?.Track?.Published);
			dict.Add("trackLengthSeconds", song?.Track?.LengthSeconds);
			// A null song or null difficulty falls back to 0 and is reported as "Easy"; a
			// difficulty of 2 gives "Hard".
			dict.Add("contentDifficulty", ((Difficulties)(song?.Difficulty ?? 0)).ToString());

			return dict;
		}

		internal static void LBLogoHit(string currentPage, bool toConnect)
		{
			Track("LB Logo Hit", new Dictionary<string, object>
			{
				{ "currentPage", currentPage },
				{"action",toConnect ? "Connect" : "Disconnect" }
			});
		}

		internal static void GalnovikConnected(int? deviceId)
		{
			Track("Galnovik Connected", new Dictionary<string, object>
			{
				{ "deviceId", deviceId }
			});
		}

		internal static void GalnovikDisconnected(int? deviceId)
		{
			Track("Galnovik Disconnected", new Dictionary<string, object>
			{
				{ "deviceId", deviceId }
			});
		}

		internal static void GOConnected(int? deviceId, char chirality, string version)
		{
			Track("LB GO Connected", new Dictionary<string, object>
			{
				{ "deviceId", deviceId },
				{ "chirality", chirality },
				{ "version", version }
			});
		}


		/// <summary>
		/// Null inputs pass through: both null gives null, and one null returns the other
		/// unchanged. Otherwise a new dictionary is built from dictA's entries followed by dictB's.
		/// A key present in both makes ToDictionary throw ArgumentException, so callers must keep
		/// the key sets disjoint.
		/// </summary>
		private static IDictionary<string,object> ConcatProperties(IDictionary<string,object> dictA, IDictionary<string, object> dictB)
        {
			if (dictA == null && dictB == null)
				return null;
			if(dictA == null)
            {
				return dictB;
            }
			if(dictB == null)
            {
				return dictA;
            }
			return dictA.Concat(dictB)
					 .ToDictionary(
						 pair => pair.Key,
						 pair => pair.Value
					 );
		}

		internal static void ContentStarted(string contentType, SongSelection selectedSong)
		{
			// Records the UTC start before sending, so a later completion event reports this
			// content's start time.
			startTime = DateTime.UtcNow;
			// The one-song list is converted, and First takes its only entry to merge with
			// contentType and southPaw.
			var songDict = SongsToMetadata(new List<SongSelection>() { selectedSong }).First();
			Track("Content Started", ConcatProperties(songDict,
				new Dictionary<string, object>
			{
				{ "contentType", contentType },
				{"southPaw",userService.Preferences.SouthpawMode }
			}
				));
		}

		/// <summary>
		/// Sends the same event name as ContentStarted but leaves startTime unchanged.
		/// </summary>
		internal static void FreestyleStarted( string freestyleTimer)
		{
			Track("Content Started", new Dictionary<string, object>
			{
				{"contentType","Freestyle" },
				{"freestyleTimer",freestyleTimer }
			});
		}

		internal static void FreestyleCompleted(string contentType, int playtimeSeconds,
											int? totalPunchesThrown = null, int? bestStreak = null,
											float? averageForceRating = null)
        {
			// The same dictionary feeds both events below; Track merges into a new dictionary, so
			// the second send sees dict unchanged.
			var dict = new Dictionary<string, object>
			{
				{ "contentType", contentType },
				{ "contentStartTime", startTime.ToString("o") },
				{ "contentFurthestTimestamp", playtimeSeconds },
				{ "contentPunchesThrown", totalPunchesThrown },
				{ "contentStreak", bestStreak },
				{ "contentPunchStrength", averageForceRating }
			};
			Track("Content Exited", dict);
			// Content Exited is always sent, and Content Completed only when more than 60 seconds
			// were played: 61 sends both, exactly 60 sends only the exit.
			if (playtimeSeconds > 60)
            {
				Track("Content Completed", dict);
			}
		}

		/// <summary>
		/// playing describes the state before the tap: true sends Content Paused, false Content
		/// Resumed. percentComplete is a fraction scaled to percent, so 0.25 is reported as 25.
		/// </summary>
		internal static void ContentPaused(string contentType, SongSelection selectedSong, int playtimeSeconds, int totalPunchesThrown, double percentComplete, bool playing)
		{
			var songDict = SongsToMetadata(new List<SongSelection>() { selectedSong }).First();
			Track(playing ? "Content Paused" : "Content Resumed", ConcatProperties(songDict, new Dictionary<string, object>
			{
				{ "contentType", contentType },
				{"southPaw",userService.Preferences.SouthpawMode },
				{"contentFurthestTimestamp",playtimeSeconds },
				{"contentPunchesThrown",totalPunchesThrown },
				{"percentTimeComplete ",percentComplete*100 }
			}
				));
		}

		internal static void ContentCompleted(string contentType, SongSelection selectedSong, int playtimeSeconds,
											int? totalPunchesThrown = null, double? percentPunchComplete = null,
											double? percentTimeComplete = null, int? finalScore = null,
											int? bestStreak = null, int? punchCount = null, float? averageForceRating = null)
		{
			// The whole body is inside try/catch, so a failure while building metadata, merging or
			// sending is logged instead of reaching the caller.
			try
			{
				var songDict = SongsToMetadata(new List<SongSelection>() { selectedSong }).First();
				// Nullable fractions are scaled to percent, so 0.8 becomes 80 and a missing value
				// stays null.
				var contentDict = new Dictionary<string, object>
				{
					{ "contentType", contentType },
					{ "southPaw",userService.Preferences.SouthpawMode },
					{ "contentStartTime", startTime.ToString("o") },
					{ "contentFurthestTimestamp",playtimeSeconds },
					{ "contentPunchesThrown",totalPunchesThrown },
					{ "punchesInContentItem", punchCount },
					{ "percentPunchComplete",percentPunchComplete*100 },
					{ "percentTimeComplete",percentTimeComplete * 100 },
					{ "contentScore",finalScore },
					{ "contentStreak",bestStreak },
					{ "contentPunchStrength",averageForceRating }
				};
				var properties = ConcatProperties(songDict, contentDict);
				Track("Content Exited", properties);
				// This is a lifted comparison: a null percentTimeComplete compares false, so only
				// Content Exited is sent. A value of exactly 0.5 also sends only the exit, while
				// 0.51 sends both events.
				if (percentTimeComplete > .5f)
				{
					Track("Content Completed", properties);
				}
			} catch(Exception e)
            {
				Log.Error(e, e.Message);
            }
		}

		/// <summary>
		/// completed picks between the seek start and seek end events; both carry the position as a
		/// percent.
		/// </summary>
		internal static void ContentSeeked(string contentType, SongSelection selectedSong, double percentComplete, bool completed) {
			var songDict = SongsToMetadata(new List<SongSelection>() { selectedSong }).First();
			Track(completed ? "Content Seek Completed" : "Content Seek Started", ConcatProperties(songDict, new Dictionary<string, object>
			{
				{ "contentType", contentType },
				{"southPaw",userService.Preferences.SouthpawMode },
				{"percentTimeComplete ",percentComplete*100 }
			}
				));
		}

		internal static void CalibrationDeclined()
		{
			Track("Calibration Declined",null);
		}

		internal static void CalibrationStarted()
		{
			Track("Calibration Started",null);
		}

		/// <summary>
		/// No event is sent when the delay did not change. Otherwise delayChange is the signed
		/// difference: going from 100 to 120 reports 20, and going back reports -20. restoreDefault
		/// only alters the event name.
		/// </summary>
		internal static void CalibrationCompleted(float prevDelay, float newDelay, bool restoreDefault = false)
		{
			if(prevDelay != newDelay)
				Track(restoreDefault ? "Calibration Default Restored" : "Calibration Completed", new Dictionary<string, object>
				{
					{"prevDelay",prevDelay },
					{"newDelay",newDelay },
					{"delayChange",newDelay-prevDelay }
				});

		}

		/// <summary>
		/// applied selects Filter Applied or Filter Removed; the four properties are the same in
		/// both cases.
		/// </summary>
		internal static void FilterApplied(string contentType, string filterValue,string filterGroup, bool applied, string currentScreen)
		{
			Track(applied ? "Filter Applied" : "Filter Removed", new Dictionary<string, object>
			{
				{ "contentType" ,contentType},
				{"filterGroup",filterGroup },
				{"filterValue",filterValue },
				{"currentScreen",currentScreen }
			});
		}

		internal static void FiltersReset(string contentType)
		{
			Track("Filters Reset", new Dictionary<string, object>
			{
				{ "contentType" ,contentType}
			});
		}

		/// <summary>
		/// CallerMemberName fills property with the calling member's name, and "Checked" is
		/// stripped, so a call from a property named "SoundChecked" sends "Sound Setting Changed".
		/// object.Equals treats two nulls as equal and compares boxed values by value, so an
		/// unchanged setting sends nothing.
		/// </summary>
		internal static void SettingChanged(object newValue, object oldValue, [CallerMemberName] string property = "")
        {
            if (!object.Equals(newValue, oldValue))
            {
                Track($"{property.Replace("Checked", "")} Setting Changed", new Dictionary<string, object>
                {
                    { "prevValue", oldValue },
                    { "newValue", newValue }
                });
            }
        }
		
		internal static void MembershipAccessLimited()
		{
			Track("Membership Access Limited", null);
		}

		public static void ShowLocationDeniedBlocker(string iOSVersion)
		{
			Track("Show Location Denied Blocker", new Dictionary<string, object>
			{
				{"iOSVersion",iOSVersion}
			});
		}

		/// <summary>
		/// The song metadata is nested under a single "track" key rather than merged into the top
		/// level.
		/// </summary>
		internal static void FeaturedContentSelected(SongSelection selectedSong)
		{
			Track("Featured Content Selected", new Dictionary<string, object>
			{
				{"track",SongToMetadata(selectedSong) }
			});
		}

		internal static void CarouselContentSelected(string categoryName, SongSelection selectedSong, string whyRecommended = null)
		{
			var dict = new Dictionary<string, object>
			{
				{"categoryName",categoryName },
				{"track", SongToMetadata(selectedSong) },
				{"contentType",ContentTypes.ToString(selectedSong?.Track?.WorkoutType ?? default(ContentTypes.WorkoutTypes)) }
			};
			// whyRecommended is added only when it has text, so the key is absent rather than null
			// otherwise.
			if (!string.IsNullOrEmpty(whyRecommended))
				dict.Add("whyRecommended", whyRecommended);
			Track("Carousel Content Selected", dict);
		}

		internal static void PlayAgainSelected(SongSelection chosenSong)
		{
			// The song metadata itself becomes the properties, which Track then merges with the
			// global set.
			Track("Play Again Selected", SongToMetadata(chosenSong));
		}

		/// <summary>
		/// Each song is nested under its own key; any of them may be null and then reports null
		/// fields with Easy difficulty.
		/// </summary>
		internal static void SuggestedContentSelected(SongSelection justDid, SongSelection chosenSong, SongSelection notChosenSong)
		{
			Track("Suggested Content Selected", new Dictionary<string, object>
			{
				{"previouslyPlayed", SongToMetadata(justDid)},
				{"selectedSuggestion", SongToMetadata(chosenSong)},
				{"notSelectedSuggestion", SongToMetadata(notChosenSong)}
			});
		}

		/// <summary>
		/// deviceType is joined to the event name without a separator, so the empty default gives
		/// "Firmware Update Prompted" and any separating space must be part of deviceType. The
		/// other firmware methods build their names the same way.
		/// </summary>
		internal static void FirmwareUpdatePrompted(string currentVersion, string newVersion, string deviceType = "")
		{
			Track($"{deviceType}Firmware Update Prompted", new Dictionary<string, object>
			{
				{"currentVersion", currentVersion},
				{"newVersion", newVersion}
			});
		}

		internal static void FirmwareUpdateStarted(string currentVersion, string newVersion, string deviceType = "")
		{
			Track($"{deviceType}Firmware Update Started", new Dictionary<string, object>
			{
				{"currentVersion", currentVersion},
				{"newVersion", newVersion}
			});
		}

		internal static void FirmwareUpdateCompleted(string currentVersion, string newVersion, string deviceType = "")
		{
			Track($"{deviceType}Firmware Update Completed", new Dictionary<string, object>
			{
				{"currentVersion", currentVersion},
				{"newVersion", newVersion}
			});
		}

		internal static void FirmwareUpdateCancelled(string currentVersion, string newVersion, string deviceType = "")
		{
			Track($"{deviceType}Firmware Update Cancelled", new Dictionary<string, object>
			{
				{"currentVersion", currentVersion},
				{"newVersion", newVersion}
			});
		}

		/// <summary>
		/// Adds dueToDisconnect, whether the failure came from a lost connection, to the version
		/// pair sent by the other firmware events.
		/// </summary>
		internal static void FirmwareUpdateFailed(string currentVersion, string newVersion, bool disconnected, string deviceType = "")
		{
			Track($"{deviceType}Firmware Update Failed", new Dictionary<string, object>
			{
				{"currentVersion", currentVersion},
				{"newVersion", newVersion},
				{"dueToDisconnect", disconnected}
			});
		}

		internal static void ContentStarred(string contentType, SongSelection selectedSong, bool starred, string screen)
		{
			var dict = SongToMetadata(selectedSong);
			var count = new Dictionary<string, object>
			{
				 { "contentType", contentType },
				 {"currentScreen",screen }
			};

			// Adds one total per favorite type from CountFavorites, plus their sum: counts of 3
			// and 2 give two per-type keys and totalStarred 5.
			var total = 0;
            foreach (var pair in userService.Preferences.CountFavorites())
            {
				// Each key is cast to WorkoutTypes and its enum name is placed in the key, so a
				// key equal to Thumboxer yields "totalThumboxerStarred".
				count.Add($"total{((ContentTypes.WorkoutTypes) pair.Key).ToString()}Starred", pair.Value);
				total += pair.Value;
            }
			count.Add("totalStarred", total);
			// The song fields and the counts use distinct keys, so the merge cannot collide.
			Track(starred ? "Content Starred" : "Content Unstarred", ConcatProperties(dict,count));
		}

		internal static void CheckedFollowerToggleTab(string tab, string currentScreen, int numFollowUser, int numUserFollows)
		{
			// tab is placed in the event name, so each tab produces its own event.
			Track($"Checked {tab} Tab", new Dictionary<string, object>
			{
				{ "currentScreen", currentScreen },
				{ "numFollowUser", numFollowUser },
				{ "numUserFollows", numUserFollows }
			});
		}

		internal static void CheckedLeaderboardToggleTab(string tab, string currentScreen, int numAllLeaderboard, int numFollowLeaderboard)
		{
			Track($"Checked Leaderboard {tab} Tab", new Dictionary<string, object>
			{
				{ "currentScreen", currentScreen },
				{ "numAllLeaderboard", numAllLeaderboard },
				{ "numFollowLeaderboard", numFollowLeaderboard }
			});
		}

		internal static void FollowedUser(bool follow, string currentScreen, string currentTab, string uuid, int? prevNumFollowUser, int? prevNumUserFollows, int newNumFollowUser, int newNumUserFollows)
        {
			var dict = new Dictionary<string, object>
			{
				{ "currentScreen", currentScreen },
				{ "currentTab", currentTab },
				{ "otherUUID", uuid },
				{ "newNumFollowUser", newNumFollowUser },
				{ "newNumUserFollows", newNumUserFollows }
			};
            // The previous counts are optional and are sent only when known; the new counts are
            // always sent.
            if (prevNumFollowUser != null)
            {
				dict.Add("prevNumFollowUser", prevNumFollowUser);
			}
            if (prevNumUserFollows != null)
            {
				dict.Add("prevNumUserFollows", prevNumUserFollows);
            }
			Track(follow ? "Followed Someone" : "Unfollowed Someone", dict);
		}

		internal static void AttemptedUsernameChange(string prevUsername, string newUsername, bool successful)
		{
			Track("Attempted Username Change", new Dictionary<string, object>
			{
				{ "prevUsername", prevUsername },
				{ "newUsername", newUsername },
				{ "successful", successful }
			});
		}

		internal static void ViewedWorkoutHistory(string contentType, int count)
		{
			Track("Viewed Workout History", new Dictionary<string, object>
			{
				{"contentType",contentType },
				{"listLength",count }
			});
		}

		internal static void PastWorkoutTapped(
			string contentType, string trackName, string trackArtist, string contentID, int workoutID, int playtimeSeconds,
			int? finalScore = null, int? bestStreak = null, int? totalPunchesThrown = null, float? averageForceRating = null,
			bool? isPersonalBest = null)
		{
			// Takes plain values rather than a SongSelection, so no song metadata is built; stats
			// that are not given are sent as null.
			Track("Past Workout Tapped", new Dictionary<string, object>
			{
				{"contentType",contentType },
				{"contentID",contentID },
				{"workoutID", workoutID },
				{"trackName",trackName },
				{"trackArtist",trackArtist },
				{ "contentFurthestTimestamp",playtimeSeconds },
				{ "contentScore", finalScore },
				{ "contentStreak", bestStreak },
				{ "contentPunchStrength", averageForceRating },
				{ "contentPunchesThrown", totalPunchesThrown },
				{ "isPersonalBest", isPersonalBest }
			});
		}

		internal static void EnteredShareScreen(string previousScreen, SongSelection selectedSong = null)
		{
			// selectedSong may be null; SongToMetadata then yields null track fields, which are
			// still merged with previousScreen.
			var songDict = SongToMetadata(selectedSong);
			Track("Entered Share Screen", ConcatProperties(songDict, new Dictionary<string, object>
			{
				{"previousScreen",previousScreen }
			}));
		}

		internal static void OpenedSystemShare(string previousScreen)
		{
			Track("Opened System Share",
				new Dictionary<string, object>
				{
					{"previousScreen",previousScreen }
				});
		}

		internal static void CheckedPerformanceTab(string tab, bool tabTapped)
		{
			Track($"Checked {tab} Performance Tab", new Dictionary<string, object>
			{
				{ "tabTapped", tabTapped }
			});
		}

		internal static void UserSelectUsers(int count)
		{
			Track("Opened User Select", new Dictionary<string, object>
			{
				{"bubbleCount",count }
			});
		}

		internal static void RemovedUserBubble(int count)
		{

			Track("Removed User Bubble", new Dictionary<string, object>
			{
				{"newBubbleCount",count }
			});

		}

		internal static void StartedSongPreview(SongSelection selectedSong)
        {
			// currentScreen is read from the static page name at send time.
			Track("Started Song Preview", ConcatProperties(SongToMetadata(selectedSong), new Dictionary<string, object>
			{
				{"currentScreen",GalnovikViewModelBase.CurrentPageName }
			}));
        }


		internal static void HitSendMatches(int opponentCount)
		{
			Track("Hit Send Matches", new Dictionary<string, object>
			{
				{"opponentCount", opponentCount }
			});
		}

		internal static void MatchEndScreenToggle(bool normal, bool buttonTapped)
		{
			// Builds "Match End Screen Normal Card" or "Match End Screen VS Card".
			Track($"Match End Screen {(normal ? "Normal" : "VS")} Card", new Dictionary<string, object>
			{
				{ "buttonTapped", buttonTapped }
			});
		}

		internal static void ToggledFollowOnly(bool activeTab, bool followOnly)
		{
			// Builds one of four names; activeTab true with followOnly false gives "Active Matches
			// All Toggle".
			Track($"{(activeTab ? "Active" : "Completed")} Matches {(followOnly ? "Follow Only" : "All")} Toggle", null);
		}

		/// <summary>
		/// Null-conditional access lets a null match produce a null id and challengerUuid.
		/// </summary>
		private static Dictionary<string,object> ChallengeToMetadata(Match challenge)
        {
			return new Dictionary<string, object>
			{
				{ "id", challenge?.id },
				{ "challengerUuid", challenge?.challengerUuid }
			};
		}

		internal static void DeclineChallenge(Match challenge)
		{
			Track("Declined Match", ChallengeToMetadata(challenge));
		}

		internal static void AcceptChallenge(SongSelection song, Match challenge)
		{
			// The song keys and the match keys (id, challengerUuid) do not overlap, so the merge
			// succeeds.
			Track("Started Match", ConcatProperties(SongToMetadata(song), ChallengeToMetadata(challenge)));
		}

		internal static void ToggleMatchTab(bool active, bool buttonTapped)
        {
			Track($"{(active ? "Active" : "Completed")} Matches Tab", new Dictionary<string, object>
			{
				{ "buttonTapped", buttonTapped }
			});
		}


		/// <summary>
		/// CallerMemberName appends the calling member's name unchanged, so a member named
		/// DisplayName sends "Profile Changed DisplayName". Equal values send nothing.
		/// </summary>
		internal static void EditProfileChange(object newValue, object oldValue, [CallerMemberName] string property = "")
        {
			if (!object.Equals(newValue, oldValue))
			{
				Track( $"Profile Changed {property}", new Dictionary<string, object>
				{
					{ "prevValue", oldValue },
					{ "newValue", newValue }
				});
			}
		}

		internal static void SaveDiscard(bool saved, string screenName)
		{
			// screenName leads the event name, giving "<screen> Saved Changes" or "<screen>
			// Discarded Changes".
			Track($"{screenName} {(saved ? "Saved" : "Discarded")} Changes", null);
		}

		internal static void BackHit(string currentScreen, string backedTo)
		{
			Track("Back Button", new Dictionary<string, object>
			{
				{"currentScreen",currentScreen },
				{"backedTo",backedTo }
			});
		}

		internal static void EditProfilePictureButton(string buttonName)
		{
			Track($"{buttonName} Photo", null);
		}

		internal static void TappedChallengesTutorial()
		{
			Track("Tapped Challenges Tutorial", null);
		}

		/// <summary>
		/// Overload for community challenges with its own key names; a null challenge or challenge
		/// type gives null values.
		/// </summary>
		private static Dictionary<string,object> ChallengeToMetadata(CommunityChallenge challenge)
        {
			return new Dictionary<string, object>
			{
				{ "challengeId", challenge?.id },
				{ "challengeType", challenge?.challengeType?.name },
				{ "userHasCompleted", challenge?.IsCompleted }
			};
        }

		internal static void ViewCommunityChallenge(CommunityChallenge challenge, string currentScreen)
        {
			Track("Viewed Community Challenge", ConcatProperties(ChallengeToMetadata(challenge), new Dictionary<string, object>
			{
				{ "currentScreen", currentScreen }
			}));
        }

		internal static void JoinCommunityChallenge(CommunityChallenge challenge)
        {
			Track("Joined Community Challenge", ChallengeToMetadata(challenge));
        }

		/// <summary>
		/// The round events share this shape: the challenge fields plus the difficulty number, sent
		/// as given rather than through Difficulties.
		/// </summary>
		internal static void ContinueRound(CommunityChallenge challenge, int difficulty)
        {
			Track("Continued From Round Description", ConcatProperties(ChallengeToMetadata(challenge), new Dictionary<string, object>
			{
				{ "difficulty", difficulty }
			}));
		}

		internal static void StartRound(CommunityChallenge challenge, int difficulty)
		{
			Track("Started Round", ConcatProperties(ChallengeToMetadata(challenge), new Dictionary<string, object>
			{
				{ "difficulty", difficulty }
			}));
		}

		internal static void FinishRound(CommunityChallenge challenge, int difficulty)
		{
			Track("Finished Round", ConcatProperties(ChallengeToMetadata(challenge), new Dictionary<string, object>
			{
				{ "difficulty", difficulty }
			}));
		}

		internal static void PlaylistProceedButton(string buttonText)
		{
			Track("End Screen Proceed Button", new Dictionary<string, object>
			{
				{"buttonText", buttonText }
			});
		}

		internal static void TappedFindFighters()
        {
			Track("Tapped Find Fighters", null);
        }

		/// <summary>
		/// Uses the same song-list properties as PlayTracksHit, and selectedSongs is enumerated
		/// twice in the same way.
		/// </summary>
		internal static void TracksCleared(IEnumerable<SongSelection> selectedSongs, string selectionTime)
		{
			Track("Tracks Cleared", new Dictionary<string, object>
				{
					{"tracksList", SongsToMetadata(selectedSongs) },
					{"tracksCount", selectedSongs.Count() },
					{"tracksClockTime",selectionTime }
			});
		}

		internal static void ReviewPromptChoice(bool yes)
		{
			// The answer is sent as the text "Yes" or "No" rather than as a bool.
			Track("Answered Review Prompt", new Dictionary<string, object>
			{
				{"enjoying",yes?"Yes":"No" }
			});
		}

		/// <summary>
		/// Unchanged sorts send nothing, as in SettingChanged; currentScreen is passed explicitly
		/// instead of coming from the caller's name.
		/// </summary>
		internal static void SortChanged(object newValue, object oldValue, string currentScreen)
		{
			if (!object.Equals(newValue, oldValue))
			{
				Track("Sort Changed", new Dictionary<string, object>
				{
					{ "prevValue", oldValue },
					{ "newValue", newValue },
					{ "currentScreen", currentScreen }
				});
			}
		}

		internal static void PromptedQuestionnaire(bool accepted, bool existingUser) {
			// accepted selects "Questionnaire Begun" or "Questionnaire Declined".
			Track($"Questionnaire {(accepted ? "Begun" : "Declined")}", new Dictionary<string, object>
			{
				{"existingUser",existingUser }
			});
		}

		internal static void SkipQuestionnaire(string currentScreen, string question, bool existingUser, bool settingsFlow)
		{
			Track("Questionnaire Prompt Skipped", new Dictionary<string, object>
			{
				{"currentScreen",currentScreen },
				{"question",question },
				{"existingUser",existingUser },
				{"settingsFlow",settingsFlow }
			});
		}

		/// <summary>
		/// answer defaults to null and is then still sent, as a null value under the "answer" key.
		/// </summary>
		internal static void SubmitQuestionnaire(string currentScreen, string question, bool existingUser, bool settingsFlow, object answer = null)
		{
			Track("Questionnaire Prompt Answered", new Dictionary<string, object>
			{
				{"currentScreen",currentScreen },
				{"question",question },
				{"existingUser",existingUser },
				{"settingsFlow",settingsFlow },
				{"answer",answer }
			});
		}
	}

}
