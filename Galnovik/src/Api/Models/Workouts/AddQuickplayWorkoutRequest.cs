/*
 * One finished punch-track workout as serializable fields: times, punch counts, score, combo,
 * grade, difficulty, device, Note punch records and nullable metrics. It has the same fields as
 * the mitt-drill request, declared in a different order.
 */
using System;
using System.Collections.Generic;
using Galnovik.Services.HeadUnit.Data;

namespace Galnovik.Api.Models.Workouts
{
	[Serializable]
	public class AddQuickplayWorkoutRequest
	{
		public string completedAt;
		public int playTimeSeconds;
		public int punchesThrown;
		public int percent; // integer 0-100
		public int score; // score is only available on song workouts
		public int maxCombo;
		public string grade;
		public int punchesHit;
		public string deviceId;
		public float? forceRating;
		public int difficulty;
		public List<Note> punchData;
		public string deviceType;
		public int? caloriesBurned;
		public float? velocity;
		public float? timing;
		public float? location;
		public float? handsUp;
	}
}
