/*
 * Serializable request with an intro video's completion time and seconds played, plus the
 * response's id.
 */
using System;

namespace Galnovik.Api.Models.Workouts
{
	[Serializable]
	public class AddIntroVideoRequest
	{
		public string completedAt;
		public int playTimeSeconds;
	}

	[Serializable]
	public class AddIntroVideoResponse
	{
		public string id;
	}
}
