/*
 * Holds process-wide playback state in static fields: the active workout type, pause and reconnect
 * flags, the current result, match and round, and which past result is being viewed.
 */
using static Galnovik.Services.Content.ContentTypes;
using velreza.Infrastructure;
using Galnovik.Services.Gameplay;
using Galnovik.Services.User;

namespace Galnovik
{
	public class PlaybackService
	{
		public static WorkoutTypes gameType;
		public static WorkoutTypes? preSuggestionType;
		public static bool reconnecting = false;
		public static bool paused = false;
		private static string viewingPastResult = string.Empty;

		/// <summary>
		/// True only for Free_Practice, Handwerk_Random, Community_Challenge, Match and Dog;
		/// recomputed from gameType on every read.
		/// </summary>
		public static bool deviceRequired => gameType == WorkoutTypes.Free_Practice
			|| gameType == WorkoutTypes.Handwerk_Random
			|| gameType == WorkoutTypes.Community_Challenge
			|| gameType == WorkoutTypes.Match
			|| gameType == WorkoutTypes.Dog;

		public static string TappedPastResultType
		{
			get
			{
				return viewingPastResult;
			}
			set
			{
				// Clearing the value (null or empty) resets ContentSelection.HistorySong to
				// ContentSelection.CurrentSong before storing; a non-empty value leaves
				// HistorySong untouched.
				if(string.IsNullOrEmpty(value))
				{
					ContentSelection.HistorySong = ContentSelection.CurrentSong;
				}
				viewingPastResult = value;
			}
		}

		public static SessionResult currentResult;
		public static Match currentMatch;
		public static CommunityChallenge currentRound;
		public static bool completedContentThisSession = false;
		public static bool isTutorialTrack = false;
	}
}
