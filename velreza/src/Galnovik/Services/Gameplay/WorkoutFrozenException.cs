/*
 * Exception holding the content, seek position, current time and workout type of a frozen workout;
 * SendToAppCenter reports it to App Center with itself serialized as a JSON attachment.
 */
using System;
using System.Text.Json;
using Galnovik.Services.Content;
using static Galnovik.Services.Content.ContentTypes;
using Microsoft.AppCenter.Crashes;

namespace Galnovik.Services.Gameplay
{
	public class WorkoutFrozenException : Exception
	{
		public Content.Content Content { get; private set; }
		public double LatestSeekTime { get; private set; }
		public int CurrentTime { get; private set; }
		public WorkoutTypes GameType { get; private set; }

		public WorkoutFrozenException(Content.Content content, double latestSeekTime, int currentTime, WorkoutTypes gameType)
		{
			Content = content;
			LatestSeekTime = latestSeekTime;
			CurrentTime = currentTime;
			GameType = gameType;
		}

		public void SendToAppCenter()
		{
			var attachments = new[] { ErrorAttachmentLog.AttachmentWithText(JsonSerializer.Serialize(this), "WorkoutFrozenException.json") };
			// TrackError records a handled error, so the exception need not be thrown first; null
			// means no extra key-value properties.
			Crashes.TrackError(this, null, attachments);
		}
	}
}
