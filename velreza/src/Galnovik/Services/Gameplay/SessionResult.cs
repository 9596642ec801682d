/*
 * Mutable record of one session's statistics that other code fills and reads; the empty
 * constructor leaves every field at its default, so SocialImages starts null.
 */
using System.Collections.Generic;

namespace Galnovik.Services.Gameplay
{
	public class SessionResult
	{
		public int PunchCount;
		public int CurrentStreak;
		public int BestStreak;
		public int Score;
		public float AverageForceRating;
		public float Velocity;
		public int SongNoteCount;
		public int PlaytimeSeconds;
		public int TotalPunchesThrown;
		public double LatestSeekTime;
		public bool PersonalBest;
		public int Difficulty;
		public int ResultId;
		public List<string> SocialImages;

		public SessionResult()
		{
		}
	}
}
