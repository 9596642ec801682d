/*
 * Request and response shapes for head-to-head challenges, community challenges, leaderboards,
 * privacy settings and user profiles, made mostly of public fields. Match and CommunityChallenge
 * add computed properties over those fields. CommunityChallenge also collects the workouts
 * finished in the current round. Once their count reaches the number of content items, it raises
 * RoundCompleted and sends a CompleteRoundRequest through WorkoutHistory.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galnovik.Api.Client;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Content;
using Galnovik.Services.User.ServerResponses;
using Newtonsoft.Json;
using Serilog;

namespace Galnovik.Services.User
{
	public class Match
	{
		/// <summary>
		/// Static, so one value is shared by every Match; nothing in this class reads it.
		/// </summary>
		public static string currentUserId;

		public int? id;
		public string status;
		public string deviceType; // APP, GO, 3,4,5
		public DateTime? createdAt;
		public DateTime? viewedAt;
		public DateTime? acceptedAt;
		public DateTime? declinedAt;
		public DateTime? expiredAt;
		public DateTime? completedAt;

		public string contentId;
		public string contentType;
		public string contentImageURL;
		public string contentDisplayName;
		public string contentArtist;
		public int? contentDifficulty;
		public bool contentIsPremium;
		public string challengerUuid;
		public string challengerDisplayName;
		public string challengerProfileImage;
		public string challengerLocation;
		public int? challengerWorkoutId;
		public int? challengerScore;
		public float? challengerVelocity;
		public float? challengerTiming;
		public float? challengerLocationResult;
		public string challengedUuid;
		public string challengedDisplayName;
		public string challengedProfileImage;
		public string challengedLocation;
		public int? challengedWorkoutId;
		public int? challengedScore;
		public float? challengedVelocity;
		public float? challengedTiming;
		public float? challengedLocationResult;
		public string winnerUuid;


		/// <summary>
		/// The status string is parsed into ChallengeStatus, and a null or unrecognized value gives
		/// UNKNOWN.
		/// </summary>
		public ChallengeStatus Status => Enum.TryParse(status, out ChallengeStatus challengeStatus) ? challengeStatus : ChallengeStatus.UNKNOWN;

		public bool Involves(string uuid)
		{
			return challengedUuid == uuid || challengerUuid == uuid;
		}

		public string AlbumArt => contentImageURL;
		public int? ChallengeId => id;
		/// <summary>
		/// Null while no winner is set; true when the winner is the challenged user, and false for
		/// any other winner.
		/// </summary>
		public bool? ChallengedIsWinner => string.IsNullOrEmpty(winnerUuid) ? null : (winnerUuid == challengedUuid);
		public string ChallengedProfilePicture => challengedProfileImage;
		public int? ChallengedScore => challengedScore;
		public string ChallengedUsername => challengedDisplayName;
		public string ChallengerProfilePicture => challengerProfileImage;
		public int? ChallengerScore => challengerScore;
		public string ChallengerUsername => challengerDisplayName;
		public string Location => challengerLocation;
		public bool Completed => Status == ChallengeStatus.COMPLETED;
		public DateTime? CompletedDate => completedAt;
		public string ContentType => contentType;
		/// <summary>
		/// Computed as creation time plus seven days, minus the current local time. A challenge
		/// created two days ago gives about five days, and the value goes negative once the seven
		/// days have passed.
		/// </summary>
		public TimeSpan? DaysLeft => createdAt == null ? null : createdAt.Value.AddDays(7) - DateTime.Now;
		public int? Difficulty => contentDifficulty;
		public string WorkoutArtist => contentArtist;
		public string WorkoutTitle => contentDisplayName;
		/// <summary>
		/// A challenge counts as new until viewedAt is set.
		/// </summary>
		public bool IsNew => viewedAt == null;
	}


	public class CreateMatchRequest
	{
		public string challengedUuid;
		public int challengerWorkoutId;
	}

	public class UpdateMatchRequest
	{
		public int? id;
		public string status;
		public int?
		 workoutId; // only used when you accept a challenge for a quickplay (track) challenge. user must select a difficulty
	}

	public class GetMatchResponse
	{
		public List<Match> challenges = new List<Match>();
		public int theirWins;
		public int myWins;
	}

	public class CommunityChallengeType
	{
		public int? id;
		public string name;
	}

	public class CommunityChallengeStatus
	{
		public int? id;
		public string name;
	}

	public class CommunityChallengeContent
	{
		public string id;
		public string imageUrl;
		public string displayName;
	}

	public class CommunityChallengeResult
	{
		public int? id;
		public int? challengeId;
		public int? participantId;
		public int? statusId;
		public CommunityChallengeStatus status;
		public DateTime? createdAt;
		public DateTime? updatedAt;
		public DateTime? joinedAt;
		public DateTime? expiredAt;
		public DateTime? completedAt;
		public int? score;
		public int? percentComplete;

		public List<WorkoutResult> Workouts;
	}

	public class CommunityChallengeCriteria
	{
		public int? id;
		public int? challenge_id;
		public DateTime? createdAt;
		public DateTime? updatedAt;
		public DateTime? joinedAt;
		public DateTime? expiredAt;
		public DateTime? completedAt;
		public bool groupChallenge;
		public int? totalWorkoutTime;
		public int? totalWorkoutCount;
		public int? totalPunchesThrown;
		public int? totalPunchesHit;
		public int? totalCaloriesBurned;
		public bool includeQuickplay;

		public bool includeTrainer;

		public bool includeSparring;

		public bool includeFreestyle;
		public bool includeStrength;
		public int? minPerWorkoutScore;
		public int? minPerWorkoutTime;

		public int? maxPerWorkoutTime;

		public int? minPerWorkoutPercentComplete;

		public int? minQuickplayCount;
		public int? minTrainerCount;
		public int? minSparringCount;
		public int? minFreestyleCount;
		public int? minStrengthCount;

		public bool? showProgressAsPercent;

		/// <summary>
		/// Null values count as 0, and the larger of the overall count and the sum of per-type
		/// minimums wins. For example, totalWorkoutCount 5 with minQuickplayCount 2 and
		/// minTrainerCount 4 gives max(5, 6) = 6.
		/// </summary>
		public int CountNeeded => Math.Max(totalWorkoutCount.GetValueOrDefault(), minQuickplayCount.GetValueOrDefault() + minTrainerCount.GetValueOrDefault() + minSparringCount.GetValueOrDefault() + minFreestyleCount.GetValueOrDefault() + minStrengthCount.GetValueOrDefault());
	}

	public class CommunityChallenge
	{
		public int? id;

		public int? challengeTypeId;
		public CommunityChallengeType challengeType;
		public DateTime? startAt;
		public DateTime? endAt;
		public string name;

		public string description;
		public string overviewImageUrl;

		public string detailImageUrl;
		public CommunityChallengeCriteria criteria;
		public List<CommunityChallengeContent> content;
		public List<CommunityChallengeResult> results;
		public List<LeaderboardUser> leaderboard;

		public CommunityChallengeType ChallengeType => challengeType;
		public DateTime? EndAt => endAt;

		private object imageSrc;

		public object ImageSrc
		{
			// Falls back to overviewImageUrl until something else is assigned; assigning null
			// brings the fallback back.
			get => imageSrc == null ? overviewImageUrl : imageSrc;

			set => imageSrc = value;
		}

		public List<CommunityChallengeResult> Results => results;
		/// <summary>
		/// Opting in is shown by having at least one result.
		/// </summary>
		public bool OptedIn => results != null && results.Count >= 1;
		/// <summary>
		/// Only the first result is checked; a null percentComplete compares as false, so such a
		/// challenge is not completed.
		/// </summary>
		public bool IsCompleted => results != null && results.Count >= 1 && results[0].percentComplete >= 100;

		/// <summary>
		/// Workout ids recorded for the current round. Ids are not deduplicated, so each
		/// AddProgress call adds one to the count.
		/// </summary>
		public List<int> InProgressIds = new List<int>();

		/// <summary>
		/// Completion fires only when the count equals the number of content items exactly. A null
		/// content list never completes, and calls past that count do nothing more. JustCompleted
		/// and RoundCompleted are set before the server call, so handlers run even if CompleteRound
		/// then fails; a null id is sent as 0.
		/// </summary>
		public async Task AddProgress(int workoutId, WorkoutHistory history)
		{
			InProgressIds.Add(workoutId);
			if (InProgressIds.Count == content?.Count)
			{
				JustCompleted = true;
				OnRoundCompleted();
				await history.CompleteRound(id.GetValueOrDefault(), new CompleteRoundRequest { workouts = InProgressIds });
			}
		}

		public bool JustCompleted { get; set; }

		public event EventHandler RoundCompleted;

		protected virtual void OnRoundCompleted()
		{
			RoundCompleted?.Invoke(this, null);
		}
	}

	public class CompleteRoundRequest
	{
		public List<int> workouts;
	}

	[Serializable]
	public class LeaderboardUser
	{
		public string profileDisplayName;
		public string imageUrl;
		public string uuid;
		public int score;
		public int rank;
		public bool currentUserFollows;
	}

	public class CommunityChallengeHistory
	{
		public bool tappable = true;
		public List<CommunityChallenge> list = new List<CommunityChallenge>();
	}


	[Serializable]
	public class PrivacySettings
	{
		public enum PrivacyOptions
		{
			/// <summary>
			/// Numbering starts at 1, so a field left at its default of 0 matches no named option.
			/// </summary>
			PrivatePrivacy = 1,
			PeopleIFollowPrivacy,
			AllGalnoviksPrivacy,
			PublicPrivacy
		}



		public int id;
		public string uuid;
		public PrivacyOptions realName;
		public PrivacyOptions email;
		public PrivacyOptions profileImage;
		public PrivacyOptions location;
		public PrivacyOptions gender;
		public PrivacyOptions dob;
		public PrivacyOptions height;
		public PrivacyOptions weight;
		public PrivacyOptions performanceMetrics;
		public PrivacyOptions following;
		public PrivacyOptions followedBy;
		public PrivacyOptions favorites;
		public PrivacyOptions mostPlayed;
	}

	[Serializable]
	public class ProfileResponse
	{
		/// <summary>
		/// Each section starts as an empty instance, so a response that leaves a section out still
		/// gives a non-null object.
		/// </summary>
		public UserInfo userInfo = new UserInfo();
		public PrivacySettings privacySettings = new PrivacySettings();
		public FollowResponse followLists = new FollowResponse();
		public UserMetrics metrics = new UserMetrics();
		public Challenges challenges = new Challenges();
		public List<GenrePlays> mostPlayedGenres = new List<GenrePlays>();
		public List<TrainerPlays> mostPlayedTrainers = new List<TrainerPlays>();
		public List<ActivityPunches> topActivities = new List<ActivityPunches>();
	}

	[Serializable]
	public class GenrePlays //includes trainers and sparring
	{
		public string name;
		public int total;
	}

	[Serializable]
	public class TrainerPlays //includes id for artwork res
	{
		public int id;
		public string name;
		public int total;
	}

	[Serializable]
	public class Challenges
	{
		public int? theirWins;
		public int? myWins;
		public int? totalWins;
		public List<Match> challenges = new List<Match>();
		public List<CommunityChallenge> communityChallenges = new List<CommunityChallenge>();
	}

	[Serializable]
	public class ActivityPunches //includes sparring
	{
		public string name;

		/// <summary>
		/// Recomputed from name on every read through ContentTypes.FromString.
		/// </summary>
		public ContentTypes.WorkoutTypes WorkoutType => ContentTypes.FromString(name);
		public int total;
	}
}
