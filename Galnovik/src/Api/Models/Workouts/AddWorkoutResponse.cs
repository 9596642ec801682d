/*
 * Result of adding a workout: achievement strings, the new workout id, a personal-best flag and
 * social image strings.
 */
using System;
using System.Collections.Generic;

namespace Galnovik.Api.Models.Workouts
{
	[Serializable]
	public class AddWorkoutResponse
	{
		public List<string> achievements;
		public int workoutId;
		public bool isPersonalBest;
		public List<string> socialImages;
	}
}
