/*
 * One finished build-and-restore workout as serializable fields: completion time, seconds played,
 * difficulty and device.
 */
using System;

namespace Galnovik.Api.Models.Workouts
{
	[Serializable]
	public class AddBuildAndRestoreWorkoutRequest
	{
		public string completedAt;
		public int playTimeSeconds;
        public int difficulty;
		public string deviceId;
		public string deviceType;
	}
}
