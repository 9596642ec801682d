/*
 * One finished sparring session as serializable fields, identical in name, type and order to the
 * mitt-drill and trainer requests; the nullable metrics and calories may be left unset.
 */
using System;
using System.Collections.Generic;
using Galnovik.Services.HeadUnit.Data;

namespace Galnovik.Api.Models.Workouts
{
	[Serializable]
	public class AddSparringSessionRequest
	{
		public string completedAt;
		public int playTimeSeconds;
		public int punchesThrown;
		public int punchesHit;
		public int percent; // integer 0-100
		public int score;
		public int maxCombo;
        public int difficulty;
        public string grade;
		public string deviceId;
		public float? forceRating;
		public List<Note> punchData;
		public string deviceType;
		public int? caloriesBurned;
		public float? velocity;
		public float? timing;
		public float? location;
		public float? handsUp;
	}
}
