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
	/// deviceType in the requests is a string, not this enum. The head unit, VR and GO kinds have
	/// several names (aliases); DesktopApp, Golden, Corin and the device names only sent as strings
	/// (Android, HS3200, GalnoVik, SENSORBOXER) have values of their own, so ToString gives them.
	/// None (0) is "not chosen yet".
	/// </summary>
	public enum DeviceType
	{
		None = 0,
		LB = 1,
		Minibox = LB, NorseStriker = LB, Normal = LB,
		VR = 2,
		HeadUnitNXEN = VR, Quest = VR,
		GO = 3,
		Go = GO, LBGo = GO, GalnovikGo = GO, GoPackage = GO, GeometricOmni = GO, Vitality = GO,
		DesktopApp = 4,
		Golden = 5,
		Corin = 6,
		Android = 7,
		HS3200 = 8,
		GalnoVik = 9,
		SENSORBOXER = 10
	}
}
