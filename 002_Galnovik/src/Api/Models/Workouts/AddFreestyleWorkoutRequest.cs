using System;
using System.Collections.Generic;
using Galnovik.Services.HeadUnit.Data;

namespace Galnovik.Api.Models.Workouts
{
	/// <summary>
	/// Freestyle upload carries no score, percent, punchesHit or timing.
	/// </summary>
	[Serializable]
	public class AddFreestyleWorkoutRequest
	{
		public string completedAt;
		public int playTimeSeconds;
		public int punchesThrown;
		public string deviceId;
		public float? forceRating;
		public int maxCombo;
		/// <summary>
		/// Each Note is serialized as an object, not in its 7-byte form.
		/// </summary>
		public List<Note> punchData;
		public string deviceType;
		public int? caloriesBurned;
		public float? velocity;
		public float? location;
		public float? handsUp;
	}

	/// <summary>
	/// deviceType in the requests is a string, not this enum.
	/// </summary>
	public enum DeviceType
	{
		LB = 1,
		VR = 2,
		GO = 3
	}
}
