/*
 * Holds one account's app preferences in a single SettingsFile object and keeps it in step with a
 * per-account JSON file on disk and a copy on the server. LoadOptions has to run first: it fetches
 * the server copy, reads the local file, keeps whichever has the newer SavedTime and then applies
 * version upgrades. Each property setter and mutating method changes the in-memory object and then
 * calls SaveOptions. SaveOptions stamps SavedTime and writes both the local file and the server
 * copy through WriteOptionsFile. A static semaphore makes LoadOptions and SaveOptions take turns
 * across all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galnovik.Api.Client;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Content;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Serilog;

namespace Galnovik.Services.User
{
	public class Preferences : ApiClientBase
	{
		/// <summary>
		/// Used both as the server endpoint for GET and PUT and as the root of the local directory
		/// tree; the server path carries no account name, while the local path does.
		/// </summary>
		private static string serverPrefsPath = "profiles/preferences";
		/// <summary>
		/// With accountName "abc" this becomes "profiles/preferences/abc/settings.json"; every save
		/// writes to this path.
		/// </summary>
		private readonly string specificOptionsFilePath; //localized path
		private readonly string accountName;

		/// <summary>
		/// The single in-memory copy that every property reads and writes; it stays null until
		/// LoadOptions or ResetDefaults assigns it, so reading a property before then throws a
		/// NullReferenceException.
		/// </summary>
		private SettingsFile settingsFile;

		/// <summary>
		/// A relative path with no account in it; LoadOptions reads it only when the per-account
		/// file is missing, and nothing in this class writes to it.
		/// </summary>
		private readonly string sharedOptionsFilePath = "settings.json"; //local path

		internal Preferences(string accountName)
		{
			this.accountName = accountName;
			specificOptionsFilePath = serverPrefsPath + "/" + accountName + "/" + sharedOptionsFilePath;
		}

		public float DeviceDelay
		{
			get => settingsFile.DeviceDelay;

			// The float is truncated to int before it is stored, so 12.7 is stored as 12 and read
			// back as 12.0; AudioDelay and CastingDelay work the same way.
			set
			{
				settingsFile.DeviceDelay = (int)value;
				SaveOptions();
			}
		}

		public float AudioDelay
		{
			get => settingsFile.AudioDelay;

			set
			{
				settingsFile.AudioDelay = (int)value;
				SaveOptions();
			}
		}

		public float CastingDelay
		{
			get => settingsFile.CastingDelay;

			set
			{
				settingsFile.CastingDelay = (int)value;
				SaveOptions();
			}
		}

		public bool SouthpawMode
		{
			get => settingsFile.Southpaw;

			set
			{
				settingsFile.Southpaw = value;
				SaveOptions();
			}
		}

		public bool CountIn
		{
			get => settingsFile.CountIn;

			set
			{
				settingsFile.CountIn = value;
				SaveOptions();
			}
		}

		public bool LightPunch
		{
			get => settingsFile.LightPunch;

			set
			{
				settingsFile.LightPunch = value;
				SaveOptions();
			}
		}

		public bool GOFlash
		{
			get => settingsFile.GOFlash;

			set
			{
				settingsFile.GOFlash = value;
				SaveOptions();
			}
		}

		public int GiveawayGoDoubles
		{
			// When PROD is true the stored value is ignored and 301 is returned, although the
			// setter still stores and saves whatever it is given.
			get { return PROD ? 301 : settingsFile.GiveawayGoDoubles; }

			set
			{
				settingsFile.GiveawayGoDoubles = value;
				SaveOptions();
			}
		}

		public int? PRE_PUNCH_ALLOWANCE
		{
			get => settingsFile.PRE_PUNCH_ALLOWANCE;

			set
			{
				settingsFile.PRE_PUNCH_ALLOWANCE = value;
				SaveOptions();
			}
		}

		public int? POST_PUNCH_ALLOWANCE
		{
			get => settingsFile.POST_PUNCH_ALLOWANCE;

			set
			{
				settingsFile.POST_PUNCH_ALLOWANCE = value;
				SaveOptions();
			}
		}

		public int[] PunchThresholds
		{
			// Nothing is stored here: the array is derived from LightPunch on each read, with six
			// entries of 10 when it is on and 30 otherwise. A new array is built on every call.
			get
			{
				if (LightPunch)
				{
					return new int[] { 10, 10, 10, 10, 10, 10 };
				}
				return new int[] { 30, 30, 30, 30, 30, 30 };
			}
		}


		public bool OverrideDeviceSpeed
		{
			get => settingsFile.OverrideDeviceSpeed;

			set
			{
				settingsFile.OverrideDeviceSpeed = value;
				SaveOptions();
			}
		}

		public int DeviceSpeedValue
		{
			get => settingsFile.DeviceOverrideValue;

			set
			{
				settingsFile.DeviceOverrideValue = value;
				SaveOptions();
			}
		}

		public int LastDifficulty
		{
			get => settingsFile.LastDifficulty;

			set
			{
				settingsFile.LastDifficulty = value;
				SaveOptions();
			}
		}

		public int PlaylistDelay
		{
			get => settingsFile.PlaylistDelay;

			set
			{
				settingsFile.PlaylistDelay = value;
				SaveOptions();
			}
		}

		public bool HasReviewed
		{
			get => settingsFile.HasReviewed;

			set
			{
				settingsFile.HasReviewed = value;
				SaveOptions();
			}
		}

		public DateTime? LastReviewPrompt
		{
			get => settingsFile.LastReviewPrompt;
			set
			{
				settingsFile.LastReviewPrompt = value;
				SaveOptions();
			}
		}

		public bool HasSeenWelcomePopup
		{
			get => settingsFile.HasSeenWelcomePopup;
			set
			{
				settingsFile.HasSeenWelcomePopup = value;
				SaveOptions();
			}
		}

		public bool GOIgnoreFirmware
		{
			get => settingsFile.GOIgnoreFirmware;
			set
			{
				settingsFile.GOIgnoreFirmware = value;
				SaveOptions();
			}
		}

		public string GetSortingOption(ContentTypes.WorkoutTypes workoutType)
		{
			// Every type except All defaults to "Newest" and All defaults to "Date Played". The
			// default applies both when no dictionary exists and when the type has no entry.
			if (settingsFile.TypedSortingOption == null)
			{
				return workoutType != ContentTypes.WorkoutTypes.All ? "Newest" : "Date Played";
			}
			if (!settingsFile.TypedSortingOption.ContainsKey(workoutType))
			{
				return workoutType != ContentTypes.WorkoutTypes.All ? "Newest" : "Date Played";
			}
			return settingsFile.TypedSortingOption[workoutType];
		}

		public void SetSortingOption(ContentTypes.WorkoutTypes workoutType, string newOption)
		{
			// The dictionary is created on first use, so a file loaded without one can still take
			// entries.
			if (settingsFile.TypedSortingOption == null)
			{
				settingsFile.TypedSortingOption = new Dictionary<ContentTypes.WorkoutTypes, string>();
			}
			if (settingsFile.TypedSortingOption.ContainsKey(workoutType))
			{
				settingsFile.TypedSortingOption[workoutType] = newOption;
			}
			else
			{
				settingsFile.TypedSortingOption.Add(workoutType, newOption);
			}
			SaveOptions();
		}

		public int DailyPunchGoal
		{
			get => settingsFile.DailyPunchGoal;

			set
			{
				settingsFile.DailyPunchGoal = value;
				// On a Golden device the goal changes only in memory; it reaches disk and server
				// only when some other change triggers a save.
				if (DeviceType != DeviceType.Golden)
				{
					SaveOptions();
				}
			}
		}

		public string SavedAppVersion
		{
			get => settingsFile.SavedAppVersion;

			set
			{
				settingsFile.SavedAppVersion = value;
				SaveOptions();
			}
		}

		public bool EndScreenGoodHitsFraction
		{
			get => settingsFile.EndScreenGoodHitsFraction;

			set
			{
				settingsFile.EndScreenGoodHitsFraction = value;
				SaveOptions();
			}
		}

		public bool HideLBGoExplainer
		{
			get => settingsFile.HideLBGoExplainer;

			set
			{
				settingsFile.HideLBGoExplainer = value;
				SaveOptions();
			}
		}

		public bool UseListTrackSelectLayout
		{
			get => settingsFile.UseListTrackSelectLayout;

			set
			{
				settingsFile.UseListTrackSelectLayout = value;
				SaveOptions();
			}
		}

		public bool GetPromptShown(string prompt)
		{
			// Exceptions, such as the NullReferenceException raised when settingsFile or
			// ShownPrompts is null, are reported to App Center with an attachment noting which of
			// the two was null. In that case the prompt is treated as not shown.
			try
			{
				return settingsFile.ShownPrompts.Contains(prompt);
			}
			catch (Exception e)
			{
				var ea = ErrorAttachmentLog.AttachmentWithText($"settingsFileNull:{settingsFile == null} ShownPromptsNull:{settingsFile?.ShownPrompts == null}", "NullStatus.txt");
				Crashes.TrackError(e, null, ea);
				return false;
			}

		}

		public void SetPromptShown(string prompt)
		{
			try
			{
				// A prompt already in the list is not added again and causes no save.
				if (!settingsFile.ShownPrompts.Contains(prompt))
				{
					settingsFile.ShownPrompts.Add(prompt);
					SaveOptions();
				}
			}
			catch (Exception e)
			{
				var ea = ErrorAttachmentLog.AttachmentWithText($"settingsFileNull:{settingsFile == null} ShownPromptsNull:{settingsFile?.ShownPrompts == null}", "NullStatus.txt");
				Crashes.TrackError(e, null, ea);
			}
		}

		public void AddFavorite(ContentTypes.WorkoutTypes workoutType, string workoutStoreId)
		{
			// Freestyle and Community favorites are not stored, and any other type also falls
			// through the switch; SaveOptions still runs in every case. There is no try block
			// here, so a null list throws to the caller.
			switch (workoutType)
			{
				case ContentTypes.WorkoutTypes.Trainer:
					settingsFile.FavoriteWorkouts.Add(workoutStoreId);
					break;

				case ContentTypes.WorkoutTypes.Sparring:
					settingsFile.FavoriteSparringSessions.Add(workoutStoreId);
					break;

				case ContentTypes.WorkoutTypes.Strength:
					settingsFile.FavoriteBuildAndRestores.Add(workoutStoreId);
					break;

				case ContentTypes.WorkoutTypes.Quickplay:
					settingsFile.FavoriteSongs.Add(workoutStoreId);
					break;

				case ContentTypes.WorkoutTypes.MittDrills:
					settingsFile.FavoriteMittDrills.Add(workoutStoreId);
					break;

				case ContentTypes.WorkoutTypes.Freestyle: //don't waste space...
					break;

				case ContentTypes.WorkoutTypes.Community:
					break;
			}

			SaveOptions();
		}

		public void RemoveFavorite(ContentTypes.WorkoutTypes workoutType, string workoutStoreId)
		{
			// Failures here, including a null list, are logged and not thrown, and in that case no
			// save happens.
			try
			{
				switch (workoutType)
				{
					case ContentTypes.WorkoutTypes.Trainer:
						settingsFile.FavoriteWorkouts.Remove(workoutStoreId);
						break;

					case ContentTypes.WorkoutTypes.Sparring:
						settingsFile.FavoriteSparringSessions.Remove(workoutStoreId);
						break;

					case ContentTypes.WorkoutTypes.Strength:
						settingsFile.FavoriteBuildAndRestores.Remove(workoutStoreId);
						break;

					case ContentTypes.WorkoutTypes.Quickplay:
						settingsFile.FavoriteSongs.Remove(workoutStoreId);
						break;

					case ContentTypes.WorkoutTypes.MittDrills:
						settingsFile.FavoriteMittDrills.Remove(workoutStoreId);
						break;

					case ContentTypes.WorkoutTypes.Freestyle: //don't waste space...
						break;

					case ContentTypes.WorkoutTypes.Community:
						break;
				}

				SaveOptions();
			}
			catch (Exception e)
			{
				Log.Error(e, e.Message);
			}
		}

		public bool CheckFavorite(ContentTypes.WorkoutTypes workoutType, string workoutStoreId)
		{
			if (settingsFile == null)
			{
				return false;
			}
			try
			{
				// All matches when the id is in any of the five lists; Freestyle, Community and
				// any other type return false through default.
				switch (workoutType)
				{
					case ContentTypes.WorkoutTypes.Trainer:
						return settingsFile.FavoriteWorkouts.Contains(workoutStoreId);
					case ContentTypes.WorkoutTypes.Sparring:
						return settingsFile.FavoriteSparringSessions.Contains(workoutStoreId);
					case ContentTypes.WorkoutTypes.Strength:
						return settingsFile.FavoriteBuildAndRestores.Contains(workoutStoreId);
					case ContentTypes.WorkoutTypes.Quickplay:
						return settingsFile.FavoriteSongs.Contains(workoutStoreId);
					case ContentTypes.WorkoutTypes.MittDrills:
						return settingsFile.FavoriteMittDrills.Contains(workoutStoreId);
					case ContentTypes.WorkoutTypes.All:
						return settingsFile.FavoriteWorkouts.Contains(workoutStoreId) ||
								 settingsFile.FavoriteSparringSessions.Contains(workoutStoreId) ||
								 settingsFile.FavoriteBuildAndRestores.Contains(workoutStoreId) ||
								 settingsFile.FavoriteSongs.Contains(workoutStoreId) ||
								 settingsFile.FavoriteMittDrills.Contains(workoutStoreId);
					default:
						return false;
				}
			}
			catch (Exception e)
			{
				Log.Error(e, e.Message);
				return false;
			}
		}

		public Dictionary<int, int> CountFavorites()
		{
			if (settingsFile == null)
			{
				return new Dictionary<int, int>();
			}
			var dic = new Dictionary<int, int>();
			// Keys are the integer values of the workout types from 0 to
			// ContentTypes.HighestWorkoutType. Integers with no enum member are skipped, and only
			// the five favorite types get an entry, with a null list counted as 0.
			for (var i = 0; i <= ContentTypes.HighestWorkoutType; i++)
			{
				if (Enum.IsDefined(typeof(ContentTypes.WorkoutTypes), i))
				{
					switch ((ContentTypes.WorkoutTypes)i)
					{
						case ContentTypes.WorkoutTypes.Freestyle or ContentTypes.WorkoutTypes.Community:
							continue;
						case ContentTypes.WorkoutTypes.Trainer:
							dic.Add(i, settingsFile.FavoriteWorkouts?.Count ?? 0);
							continue;
						case ContentTypes.WorkoutTypes.Sparring:
							dic.Add(i, settingsFile.FavoriteSparringSessions?.Count ?? 0);
							continue;
						case ContentTypes.WorkoutTypes.Strength:
							dic.Add(i, settingsFile.FavoriteBuildAndRestores?.Count ?? 0);
							continue;
						case ContentTypes.WorkoutTypes.Quickplay:
							dic.Add(i, settingsFile.FavoriteSongs?.Count ?? 0);
							continue;
						case ContentTypes.WorkoutTypes.MittDrills:
							dic.Add(i, settingsFile.FavoriteMittDrills?.Count ?? 0);
							continue;
					}
				}
			}
			return dic;
		}

		public async Task ResetDefaults()
		{
			try
			{
				// Fields not set here are left as SettingsFile initializes them. The reset copy is
				// written to disk and server at once without taking the semaphore, so LoadOptions
				// and SaveOptions can call this while they hold it.
				settingsFile = new SettingsFile
				{
					DeviceDelay = 0,
					Southpaw = false,
					CountIn = true,
					LightPunch = false,
					OverrideDeviceSpeed = false,
					DeviceOverrideValue = 1000,
					TypedSortingOption = new Dictionary<ContentTypes.WorkoutTypes, string>(),
					DailyPunchGoal = 500,
					PlaylistDelay = 3,
					ShownPrompts = new List<string>()
				};
				await WriteOptionsFile();
			}
			catch (Exception e)
			{
				Log.Error(e, "Unable to reset preferences to default");
			}
		}

		public async Task LoadOptions()
		{
			// A SaveOptions started during the load waits here until the load has finished.
			await semaphoreSlim.WaitAsync();
			try
			{
				SettingsFile fromServer = null;

				// The server copy is fetched before the disk copy. A request that fails or a
				// response that fails to deserialize is swallowed and leaves fromServer null, so
				// loading carries on from disk alone.
				try
				{
					var sr = await GetAsync(serverPrefsPath).ConfigureAwait(false);


					fromServer =
		await DeserializeJsonAsync<SettingsFile>(sr).ConfigureAwait(false);
				}
				catch
				{
				}




				// The per-account file is preferred. The shared file is only read when no
				// per-account file exists; the next save writes to the per-account path. With
				// neither, a server copy that was saved (has a SavedTime) is taken as is.
				if (Files.Exists(specificOptionsFilePath))
				{
					LoadOptionsFromDisk(specificOptionsFilePath);
				}
				else if (Files.Exists(sharedOptionsFilePath))
				{ //old way (move to new way)
					LoadOptionsFromDisk(sharedOptionsFilePath);
				}
				else if (DateTime.TryParse(fromServer?.SavedTime, out _))
				{
					settingsFile = fromServer;
				}
				else
				{
					await ResetDefaults();
				}

				// The server copy replaces the local one only when it has a parseable SavedTime
				// and the local one has none or an earlier one. For example, a local save at 10:00
				// and a server save at 11:00 on the same day pick the server copy. If the server
				// copy was already taken above, it is compared with itself and kept.
				if (fromServer != null)
				{
					var local = DateTime.TryParse(settingsFile.SavedTime, out var localSavedTime);
					var server = DateTime.TryParse(fromServer.SavedTime, out var serverSavedTime);

					if (local && !server)
					{
						//nothing to do, we have what we want
					}
					else if (!local && !server)
					{
						//nothing to do
					}
					else if (!local && server)
					{
						settingsFile = fromServer;
					}
					else if (serverSavedTime > localSavedTime)
					{
						settingsFile = fromServer;
					}
				}

				// Runs on whichever copy was chosen, including a copy taken from the server.
				UpgradeOldVersions();
			}
			catch (Exception e)
			{
				Log.Error(e, e.Message);
				await ResetDefaults();
			}
			finally
			{
				semaphoreSlim.Release();
			}
		}

		private void LoadOptionsFromDisk(string path)
		{
			// The whole file is read into memory and deserialized; a parse failure propagates to
			// LoadOptions.
			using (var reader = new StreamReader(Files.GetFullPath(path)))
			{
				var readOptionsFile = reader.ReadToEnd();
				settingsFile = JsonConvert.DeserializeObject<SettingsFile>(readOptionsFile);
			}
		}

		private void UpgradeOldVersions()
		{
			Version savedVersion = null;
			// oldOrNew is true when SavedAppVersion is missing or unparseable, and then every step
			// below runs. On a non-Golden device a missing version sets DailyPunchGoal to 1000 and
			// then back to 500, and sets PlaylistDelay to 3. A saved "2.5.273" runs only the last
			// step, which turns a goal of 1000 into 500 and leaves any other goal alone.
			var oldOrNew = String.IsNullOrEmpty(settingsFile.SavedAppVersion) || !Version.TryParse(settingsFile.SavedAppVersion, out savedVersion);

			if (oldOrNew || savedVersion < new Version("2.0.204"))
			{
				if (DeviceType != DeviceType.Golden)
				{
					settingsFile.DailyPunchGoal = 1000;
				}
			}
			if (oldOrNew || savedVersion < new Version("2.5.272"))
			{
				if (DeviceType != DeviceType.Golden)
				{
					settingsFile.PlaylistDelay = 3;
				}
			}
			if (oldOrNew || savedVersion < new Version("2.5.275"))
			{
				if (DeviceType != DeviceType.Golden)
				{
					if (settingsFile.DailyPunchGoal == 1000)
					{
						settingsFile.DailyPunchGoal = 500;
					}
				}
			}
			//don't save ever. this causes issues where we load full settings from the server then it gets saved minus the server field
		}

		private static readonly SemaphoreSlim semaphoreSlim =
			 new SemaphoreSlim(1, 1);

		/// <summary>
		/// Returns void, so callers such as the property setters neither wait for it nor see its
		/// exceptions. Each call stamps SavedTime as a UTC round-trip ("o") string, which
		/// LoadOptions later parses and compares.
		/// </summary>
		public async void SaveOptions()
		{
			await semaphoreSlim.WaitAsync();
			try
			{
				settingsFile.SavedTime = DateTime.UtcNow.ToString("o");
				await WriteOptionsFile();
			}
			catch (Exception e)
			{
				Log.Error(e, e.Message);
				// A failed save replaces preferences with defaults only when none are loaded.
				// ResetDefaults is called while the semaphore is still held.
				if (settingsFile == null)
				{
					await ResetDefaults();
				}
			}
			finally
			{
				semaphoreSlim.Release();
			}
		}

		private async Task WriteOptionsFile()
		{
			// The local file is written before the server PUT, so a failed PUT leaves the disk
			// copy already updated, and its exception passes up to the caller.
			var optionsText = JsonConvert.SerializeObject(settingsFile);

			//if it doesn't exist, create it
			var serverDir = Files.GetFullPath(serverPrefsPath + "/" + accountName);
			if (!Directory.Exists(serverDir))
			{
				Directory.CreateDirectory(serverDir);
			}

			using (StreamWriter writer = new StreamWriter(Files.GetFullPath(specificOptionsFilePath)))
			{
				writer.Write(optionsText);
			}

			await
			 PutAsync(serverPrefsPath, optionsText).ConfigureAwait(false);
		}
	}
}
