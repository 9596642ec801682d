/*
 * View model for a profile-editing screen: it loads the user's profile and questionnaire answers
 * from the user service into trimmed, bindable properties, and posts edits back as a
 * QuestionnaireInfo. The constructor loads the state and city lists before calling GetInfo.
 * Reactive helpers derive the city list from the chosen state, a change flag from the display
 * name, and a color for the birth date. GetInfo turns stored metric values and one-letter gender
 * codes into the form's imperial text and words, and Submit reverses those conversions before
 * posting, forcing a profile refresh and navigating. Errors in both are shown as alerts or logged,
 * not rethrown.
 */
using velreza.Analytics;
using velreza.Infrastructure;
using Galnovik.Services.User;
using Galnovik.Services.User.ResponseClasses;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using static velreza.Analytics.AnalyticsClient;
using ReactiveUI;
using Prism.DryIoc;

namespace velreza.ViewModels
{
	/// <summary>
	/// Derived classes can override ForceUpdateInfo, handle GotQuestionnaireInfo, and call Submit
	/// with a page name to move forward instead of going back.
	/// </summary>
	public class EditProfileViewModel : TopBarViewModelBase
	{
		protected readonly IUserService userService;
		private ImageSource profilePic;
		private string originalDisplayName;
		private string displayName;
		private string locationCity;
		private string locationState;
		private string firstName;
		private string lastName;
		private string gender;
		/// <summary>
		/// The date 1900-01-01 is the "no date" marker: GetInfo sets it when none is stored, Submit
		/// then sends no dob, and DOBColor switches to the background color for it.
		/// </summary>
		private DateTime dateOfBirth;
		private string heightFeet;
		private string heightInches;
		private string weight;
		private string music;
		/// <summary>
		/// These nullable answers go to the questionnaire exactly as the service gave them, with no
		/// conversion.
		/// </summary>
		private int? boxingExperience;
		private int? usePlan;
		private string goals;
		private int? galnovikStatus;

		private readonly ObservableAsPropertyHelper<bool> changesMade;
		/// <summary>
		/// Keyed by state name; LoadLocations replaces this empty dictionary with the one from the
		/// location database.
		/// </summary>
		Dictionary<string, List<string>> CitiesByState = new();
		private readonly ObservableAsPropertyHelper<ObservableCollection<string>> stateChanged;
		private ProfileViewModel profile;
		protected bool HasUploadedAvatar;

		public EditProfileViewModel(INavigationService _navigation, IUserService userService) : base(_navigation)
		{
			this.userService = userService;

			// Passing "Back" makes a successful save return to the previous page.
			SubmitCommand = ReactiveCommand.CreateFromTask(() => Submit("Back"));

			CancelCommand = ReactiveCommand.CreateFromTask(async () =>
			{
				AnalyticsClient.SaveDiscard(false, "EditProfile");
				// GetInfo is async void, so this reload of the stored values is not awaited and
				// may finish after GoBack.
				GetInfo();
				await GoBack();
			});

			EditProfilePicCommand = ReactiveCommand.CreateFromTask(EditProfilePic);

			// Runs before the state subscription below is built, so its first lookup already sees
			// the loaded dictionary.
			LoadLocations();
			GetInfo();

			// Only the display name counts; edits to any other field leave ChangesMade false.
			changesMade = this.WhenAnyValue(x => x.DisplayName, x => x.OriginalDisplayName, (a, b) => a != b)
							  .ToProperty(this, nameof(ChangesMade));

			// A null state, or one that is not a key in CitiesByState, gives null; otherwise each
			// change builds a new collection copied from that state's list.
			stateChanged = this.WhenAnyValue(x => x.LocationState)
			.Select(x =>
			{
				if (x == null)
					return null;
				else
				{
					if (!(CitiesByState?.ContainsKey(x) ?? false))
						return null;
					else
						return new ObservableCollection<string>(CitiesByState[x]);
				}
			})
							.ToProperty(this, nameof(Cities));

			dobColor = this.WhenAnyValue(x => x.DateOfBirth)
			.Select(x =>
				x == new DateTime(1900, 1, 1) ? DarkTheme.GetXColorByName("BackgroundDarkPrimary") : DarkTheme.GetXColorByName("TextLightPrimary")
			).ToProperty(this, nameof(DOBColor));

			// The string argument is converted implicitly to an ImageSource, so an image change
			// elsewhere updates this page as well.
			userService.Account.CurrentUser.ProfileImageChanged += (object sender, string args) =>
			{
				ProfilePic = args;
			};

		}

		public override string Title => "EDIT PROFILE";
		public override bool HasBackButton => true;

		public string Email => $"Account Email: {userService.Account.CurrentUser.Email}";

		public ImageSource ProfilePic
		{
			get => profilePic;
			set => this.RaiseAndSetIfChanged(ref profilePic, value);
		}

		public ReactiveCommand<Unit, Unit> SubmitCommand { get; private set; }

		public ReactiveCommand<Unit, Unit> CancelCommand { get; private set; }

		public ReactiveCommand<Unit, Unit> EditProfilePicCommand { get; private set; }

		public string OriginalDisplayName
		{
			get => originalDisplayName;
			// Both names are trimmed, so surrounding spaces alone never count as a change.
			set => this.RaiseAndSetIfChanged(ref originalDisplayName, value?.Trim());
		}

		public string DisplayName
		{
			get => displayName;
			set => this.RaiseAndSetIfChanged(ref displayName, value?.Trim());
		}

		public string CombinedLocation
		{
			get
			{
				string combined = LocationState;
				// A city is kept only when it is in the chosen state's list (none without a state).
				if (!string.IsNullOrEmpty(LocationCity) && Cities?.Contains(LocationCity) == true)
				{
					combined = LocationCity + ", " + LocationState;
				}
				return combined;
			}
		}

		public string LocationCity
		{
			get => locationCity;
			set => this.RaiseAndSetIfChanged(ref locationCity, value?.Trim());
		}

		public string LocationState
		{
			get => locationState;
			// Unlike the other text fields this value is not trimmed, so it must match the
			// dictionary key exactly.
			set => this.RaiseAndSetIfChanged(ref locationState, value);
		}

		public string FirstName
		{
			get => firstName;
			set => this.RaiseAndSetIfChanged(ref firstName, value?.Trim());
		}

		public string LastName
		{
			get => lastName;
			set => this.RaiseAndSetIfChanged(ref lastName, value?.Trim());
		}

		public string Gender
		{
			get => gender;
			set => this.RaiseAndSetIfChanged(ref gender, value?.Trim());
		}

		public DateTime DateOfBirth
		{
			get => dateOfBirth;
			set => this.RaiseAndSetIfChanged(ref dateOfBirth, value);
		}
		private readonly ObservableAsPropertyHelper<Color> dobColor;
		public Color DOBColor => dobColor.Value;

		public string HeightFeet
		{
			get => heightFeet;
			set => this.RaiseAndSetIfChanged(ref heightFeet, value?.Trim());
		}

		public string HeightInches
		{
			get => heightInches;
			set => this.RaiseAndSetIfChanged(ref heightInches, value?.Trim());
		}

		public string Weight
		{
			get => weight;
			set => this.RaiseAndSetIfChanged(ref weight, value?.Trim());
		}

		public string Music
		{
			get => music;
			set => this.RaiseAndSetIfChanged(ref music, value?.Trim());
		}

		public int? BoxingExperience
		{
			get => boxingExperience;
			set => this.RaiseAndSetIfChanged(ref boxingExperience, value);
		}

		public int? UsePlan
		{
			get => usePlan;
			set => this.RaiseAndSetIfChanged(ref usePlan, value);
		}

		public string Goals
		{
			get => goals;
			set => this.RaiseAndSetIfChanged(ref goals, value);
		}

		public int? GalnovikStatus
		{
			get => galnovikStatus;
			set => this.RaiseAndSetIfChanged(ref galnovikStatus, value);
		}

		public bool ChangesMade => changesMade.Value;

		public ObservableCollection<string> States { get; set; }
		public ObservableCollection<string> Cities => stateChanged.Value;

		public override void OnNavigatedTo(INavigationParameters parameters)
		{
			if (parameters != null)
			{
				// The stored profile is used only to pass its Username to analytics when Submit
				// fails; without this parameter null is sent.
				if (parameters.ContainsKey(nameof(ProfileViewModel)))
					profile = (ProfileViewModel)parameters[nameof(ProfileViewModel)];
			}
			base.OnNavigatedTo(parameters);
		}

		public override void OnNavigatedFrom(INavigationParameters parameters)
		{
			base.OnNavigatedFrom(parameters);
			CropService.Clear();
		}

		protected async Task Submit(string postSubmitNav)
		{
			try
			{
				AnalyticsClient.SaveDiscard(true, "EditProfile");

				// A city that is not in the selected state's list (none when no state or an unknown
				// state is chosen) cancels the save, and the user is told to pick the state first.
				if (!string.IsNullOrEmpty(LocationCity) && Cities?.Contains(LocationCity) != true)
				{
					await Application.Current.MainPage.DisplayAlert(string.Empty, "Please select your state before your city.", "OK");
					return;
				}

				var info = new QuestionnaireInfo
				{
					displayName = displayName,
					firstName = firstName,
					lastName = lastName
				};

				// An empty or null location sends null and a whitespace-only one sends an empty
				// string; for example, the blank " " state with no city sends "".
				info.location = string.IsNullOrEmpty(CombinedLocation) ? null : (string.IsNullOrWhiteSpace(CombinedLocation) ? string.Empty : CombinedLocation);

				info.gender = null;
				// Reverses SetGender; any other text, including "", leaves gender null.
				switch (gender)
				{
					case "Male": info.gender = 'M'; break;
					case "Female": info.gender = 'F'; break;
					case "Non-Binary": info.gender = 'X'; break;
				}

				if (dateOfBirth != new DateTime(1900, 1, 1))
					info.dob = dateOfBirth.ToUniversalTime().ToString("o");
				// The " ft" and " in" suffixes are trimmed off, and an empty field counts as 0; "5
				// ft" and "10 in" give (5 + 10/12) × 30.48 = 177.8 cm. Text that float.Parse
				// rejects throws, and the general catch branch logs it.
				if (!string.IsNullOrEmpty(heightFeet) || !string.IsNullOrEmpty(heightInches))
					info.heightCm = 12f * 2.54f *
											((string.IsNullOrEmpty(heightFeet) ? 0f : float.Parse(heightFeet.Trim(' ', 'f', 't'))) + (string.IsNullOrEmpty(heightInches) ? 0f : float.Parse(heightInches.Trim(' ', 'i', 'n')) / 12f));
				if (!string.IsNullOrEmpty(weight))
					info.weightKg = 0.453592f * float.Parse(weight.Trim(' ', 'l', 'b', 's'));

				info.music = Music;
				info.boxingExperience = BoxingExperience;
				info.usePlan = UsePlan;
				info.goals = Goals;
				info.lbStatus = GalnovikStatus;

				await userService.Account.PostQuestionnaire(info);
				// Waits until the refreshed profile has loaded before leaving the page.
				await RefreshProfileInfo();

				// "back" in any case goes back; any other value is used as the page to open.
				if (postSubmitNav.ToLower() == "back")
					await GoBack();
				else
					await NavigateAsync(postSubmitNav);
			}
			catch (Exception ex)
			{
				if (ex is HttpRequestException)
					await Application.Current.MainPage.DisplayAlert("No Internet", ex.Message, "OK");
				else if (ex is ArgumentException) //username rejected
				{
					// When Submit is called from another page, the user may open EditProfile to
					// fix the name; on EditProfile itself the server's message is shown, with a
					// title chosen by its opening word.
					if (CurrentPageName != "EditProfile")
					{
						if (await Application.Current.MainPage.DisplayAlert("Select New Username", "Your profile preferences can't be updated until your username is changed so that it is 3-15 characters containing only letters, numbers, periods, dashes and underscores.", "Change Username Now", "Change Username Later"))
							await NavigateAsync("EditProfile");
					}
					else
						await Application.Current.MainPage.DisplayAlert(ex.Message.StartsWith("Usernames") ? "Select New Username" : "Username Unavailable", ex.Message, "OK");
				}
				else
				{
					Log.Error(ex, ex.Message);
				}
				// Reached after every caught error, network failures included, and logged as a
				// failed username change.
				AnalyticsClient.AttemptedUsernameChange(profile?.Username, DisplayName, false);
			}
		}

		protected event EventHandler<QuestionnaireInfo> GotQuestionnaireInfo;

		protected virtual void OnGetQuestionnaireInfo(QuestionnaireInfo info)
		{
			// Copying the handler first means a handler removed between the check and the call
			// cannot cause a null call.
			EventHandler<QuestionnaireInfo> chng = GotQuestionnaireInfo;

			if (chng is not null)
				chng(this, info);
		}

		/// <summary>
		/// Passed to GetProfile; false here lets a cached profile be used.
		/// </summary>
		protected virtual bool ForceUpdateInfo => false;

		async private void GetInfo()
		{
			try
			{
				// Each DoneLoading emission rechecks, so the loop ends only once WorkoutHistory
				// exists.
				while (userService.WorkoutHistory is null)
				{
					await userService.DoneLoading.FirstAsync();
				}
				UserInfo info = (await userService.WorkoutHistory.GetProfile(ForceUpdateInfo)).userInfo;
				ProfilePic = userService.Account.CurrentUser.ProfileImage;

				// The original name comes from the account and the editable one from the profile,
				// so ChangesMade is true whenever they differ.
				OriginalDisplayName = userService.Account.CurrentUser.DisplayName;
				DisplayName = info == null ? string.Empty : info.displayName;
				FirstName = info == null ? string.Empty : info.firstName;
				LastName = info == null ? string.Empty : info.lastName;

				SetGender(info?.gender);
				DateOfBirth = (info == null || info.dob == null) ? new DateTime(1900, 1, 1) : info.dob.Value;
				SetHeight(info?.heightCm);
				SetWeight(info?.weightKg);

				if (!string.IsNullOrEmpty(info?.location))
				{
					// "Austin, Texas" gives city "Austin" and state "Texas"; with no comma the
					// whole text is the state, and parts after a second comma are ignored.
					var loc = info.location.Split(',');
					if (loc.Length == 1)
						LocationState = info.location;
					else
					{
						LocationState = loc[1].Trim();
						LocationCity = loc[0].Trim();
					}
				}
				else
				{
					LocationCity = null;
					LocationState = null;
				}

				// The questionnaire is always requested with true, unlike the profile, which
				// follows ForceUpdateInfo.
				var questionnaireInfo = await userService.WorkoutHistory.GetQuestionnaire(true);
				HasUploadedAvatar = questionnaireInfo.hasProfileImage ?? false;
				Music = questionnaireInfo.music;
				BoxingExperience = questionnaireInfo.boxingExperience;
				UsePlan = questionnaireInfo.usePlan;
				Goals = questionnaireInfo.goals;
				GalnovikStatus = questionnaireInfo.lbStatus;

				// Raised only after every field is set, so handlers see the complete form.
				OnGetQuestionnaireInfo(questionnaireInfo);
			}
			catch (Exception ex)
			{
				// On failure the fields keep whatever they held before.
				Log.Error(ex, ex.Message);
			}
		}

		private void SetHeight(float? aCM)
		{
			if (aCM is not null)
			{
				// The height is taken to the nearest whole inch, then split into whole feet and the
				// inches left, so 177.8 cm shows as "5 ft" and "10 in" and saves back unchanged.
				var feetTotal = (float)Math.Round(aCM.Value / 2.54f) / 12;
				var feet = (int)feetTotal;
				var inches = (feetTotal - feet) * 12;
				HeightFeet = $"{feet} ft";
				// Rounding again removes float error, so 0.8333 × 12 shows as 10, not 9.
				HeightInches = $"{(int)Math.Round(inches)} in";

			}
			else
			{
				HeightFeet = "";
				HeightInches = "";
			}
		}

		private void SetGender(char? aGender)
		{
			if (aGender is not null)
			{
				// Any code other than M, F or X leaves Gender at its previous value.
				switch (aGender)
				{
					case 'M': Gender = "Male"; break;
					case 'F': Gender = "Female"; break;
					case 'X': Gender = "Non-Binary"; break;
				}
			}
			else
				Gender = "";
		}

		private void SetWeight(float? aKG)
		{
			if (aKG is not null)
			{
				// 68.04 kg ÷ 0.453592 ≈ 150, and "n0" shows it as a whole number, with group
				// separators when larger.
				var lbs = aKG == null ? 0f : ((float)aKG / 0.453592f);
				Weight = lbs.ToString("n0");
			}
			else
			{
				Weight = "";
			}
		}

		private async Task EditProfilePic()
		{
			// The new picture reaches ProfilePic through the ProfileImageChanged handler set in
			// the constructor, not here.
			await NavigateAsync("EditProfilePicture");
		}

		void LoadLocations()
		{
			LocationDB db = userService.LocationDB;
			 // A blank first entry is inserted into db.States itself before it is copied, so the
			 // picker offers an empty choice first.
			 db.States.Insert(0, " ");
			States = new ObservableCollection<string>(db.States);
			// The dictionary is shared with the location database rather than copied.
			CitiesByState = db.CitiesByState;
		}

		/// <summary>
		/// Submit waits for it, so the next step loads the answers just stored rather than the
		/// cached profile from before them.
		/// </summary>
		async Task RefreshProfileInfo()
		{
			await userService.WorkoutHistory.GetProfile(true);
		}
	}
}
