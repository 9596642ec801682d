/*
 * Sets up the edit-profile page's controls after the XAML loads and reports each field edit to
 * AnalyticsClient. The city suggester is blocked until its FullSource has entries, and height and
 * date of birth get starting values. On tablets with a tall display, the layout and fonts are
 * enlarged. Each tracked field has a local variable, captured by its handlers, that holds the
 * value from when the field gained focus. On unfocus, the handler sends the new value, that old
 * value and a field key, then stores the new value as the next baseline.
 */
using velreza.Analytics;
using PropertyChanged;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [DoNotNotify]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditProfile : velreza.Controls.TopBarPageBase
    {
        /// <summary>
        /// Set before the alert and cleared only after the user dismisses it, so refocusing during
        /// that time cannot stack a second alert.
        /// </summary>
        private bool showingCityPopup = false;

        public EditProfile()
        {
            // Must run first: the named controls used below are assigned here and are null before
            // it.
            InitializeComponent();

            // City text at focus time. It is only updated when the suggester has a source, so an
            // unfocus after a blocked focus reports whatever was last stored (null the first
            // time).
            string city = null;
            citySuggester.Focused += async (sender, args) =>
            {
                if (citySuggester.IsFocused)
                {
                    // A missing or empty FullSource is treated as "no state chosen yet", as the
                    // alert text below says.
                    if (!showingCityPopup && (citySuggester == null || citySuggester.FullSource == null || citySuggester.FullSource.Count == 0))
                    {
                        showingCityPopup = true;
                        // Drops focus so the user cannot type into an empty suggester; this can
                        // also run the Unfocused handler below.
                        citySuggester.Unfocus();
                        await MainThread.InvokeOnMainThreadAsync(
                            async () =>
                            {
                                await App.Current.MainPage.DisplayAlert(string.Empty, "Please select your state before your city.", "OK");
                                showingCityPopup = false;
                            });
                        return;
                    }

                    // Restores the complete list each time focus is gained, in case ItemsSource
                    // was narrowed while the user typed.
                    citySuggester.ItemsSource = citySuggester.FullSource;
                    city = citySuggester.Text;
                }
            };
            citySuggester.Unfocused += (sender, args) =>
            {
                // Text that does not count as valid input is wiped, so only an accepted city or an
                // empty string remains and gets reported.
                if (!citySuggester.IsFocused && !citySuggester.InputValid)
                {
                    citySuggester.Text = string.Empty;
                }

                AnalyticsClient.EditProfileChange(citySuggester.Text, city, "LocationCity");
            };

            heightFeetInput.Focused += (sender, args) =>
            {
                // Index -1 means nothing is picked; preselecting "5 ft" only happens then, so an
                // existing choice is kept.
                if (heightFeetInput.IsFocused && heightFeetInput.SelectedIndex == -1)
                {
                    heightFeetInput.SelectedItem = "5 ft";
                }
            };

            // Blocks future birth dates.
            datePicker.MaximumDate = DateTime.Today;
            if (datePicker.Date == DateTime.Today)
            {
                // Set to arbitrary default date so they have to manually select a date
                datePicker.Date = new DateTime(1900, 1, 1);
            }

            // iOS-only visual adjustment; the margin moves the state line down 9 units (top +9,
            // bottom -9).
            if (Device.RuntimePlatform == Device.iOS)
            {
                cityLine.BackgroundColor = Color.Transparent;
                stateLine.Margin = new Thickness(0, 9, 0, -9);
            }

            // MainDisplayInfo.Height is in pixels, so this applies only to tablet screens taller
            // than 2048 pixels.
            if (Device.Idiom == TargetIdiom.Tablet && DeviceDisplay.MainDisplayInfo.Height > 2048)
            {
                // A GridLength's value cannot be changed in place, so a new one is built with the
                // same unit type; for example, a star row of 2 becomes 3*, and an absolute 40
                // becomes 60.
                baseGridRow0.Height = new GridLength(1.5 * baseGridRow0.Height.Value, baseGridRow0.Height.GridUnitType);
                baseGridRow2.Height = new GridLength(1.5 * baseGridRow2.Height.Value, baseGridRow2.Height.GridUnitType);
                baseGridRow4.Height = new GridLength(1.5 * baseGridRow4.Height.Value, baseGridRow4.Height.GridUnitType);
                baseGridRow6.Height = new GridLength(1.5 * baseGridRow6.Height.Value, baseGridRow6.Height.GridUnitType);
                baseGridRow8.Height = new GridLength(1.5 * baseGridRow8.Height.Value, baseGridRow8.Height.GridUnitType);
                baseGridRow10.Height = new GridLength(1.5 * baseGridRow10.Height.Value, baseGridRow10.Height.GridUnitType);
                baseGridColumn1.Width = new GridLength(1.5 * baseGridColumn1.Width.Value, baseGridColumn1.Width.GridUnitType);

                // Scaling multiplies whatever each control already has, so these lines must run
                // only once per page instance.
                publicProfileGrid.WidthRequest *= 1.5;
                publicProfileHeader.FontSize *= 1.5;
                usernameLabel.FontSize *= 1.5;
                usernameInput.FontSize *= 1.5;

                privateProfileGrid.WidthRequest *= 1.5;
                privateProfileHeader.FontSize *= 1.5;

                firstNameLabel.FontSize *= 1.5;
                firstNameInput.FontSize *= 1.5;

                lastNameLabel.FontSize *= 1.5;
                lastNameInput.FontSize *= 1.5;

                genderLabel.FontSize *= 1.5;
                genderInput.FontSize *= 1.5;

                dobLabel.FontSize *= 1.5;
                datePicker.FontSize *= 1.5;

                heightFeetLabel.FontSize *= 1.5;
                heightFeetInput.FontSize *= 1.5;

                heightInchesLabel.FontSize *= 1.5;
                heightInchesInput.FontSize *= 1.5;

                weightLabel.FontSize *= 1.5;
                weightInput.FontSize *= 1.5;

                emailLabel.FontSize *= 1.5;

                acceptButton.FontSize *= 1.5;
                discardButton.FontSize *= 1.5;
            }

            string username = null;
            // Pattern for the fields below: Focused stores the baseline, and Unfocused reports
            // (new, old, key) and then resets the baseline so that the next edit is compared with
            // the value just left.
            usernameInput.Focused += (sender, args) =>
            {
                username = usernameInput.Text;
            };
            usernameInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(usernameInput.Text, username, "DisplayName");
                username = usernameInput.Text;
            };

            // Picker selections are objects, so the baseline is an object rather than a string.
            object state = null;
            stateInput.Focused += (sender, args) =>
            {
                state = stateInput.SelectedItem;
            };
            stateInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(stateInput.SelectedItem, state, "LocationState");
                state = stateInput.SelectedItem;
            };

            string firstName = null;
            firstNameInput.Focused += (sender, args) =>
            {
                firstName = firstNameInput.Text;
            };
            firstNameInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(firstNameInput.Text, firstName, "FirstName");
                firstName = firstNameInput.Text;
            };

            string lastName = null;
            lastNameInput.Focused += (sender, args) =>
            {
                lastName = lastNameInput.Text;
            };
            lastNameInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(lastNameInput.Text, lastName, "LastName");
                lastName = lastNameInput.Text;
            };

            object gender = null;
            genderInput.Focused += (sender, args) =>
            {
                gender = genderInput.SelectedItem;
            };
            genderInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(genderInput.SelectedItem, gender, "Gender");
                gender = genderInput.SelectedItem;
            };

            object dob = null;
            datePicker.Focused += (sender, args) =>
            {
                if (datePicker.Date == new DateTime(1900, 1, 1))
                {
                    // Open the picker at a more likely date than the placeholder default
                    datePicker.Date = new DateTime(1980, 1, 1);
                }
                // The baseline is taken after the sentinel swap, so the first open of an unset
                // date reports an old value of 1980-01-01, not 1900-01-01.
                dob = datePicker.Date;
            };
            datePicker.Unfocused += (sender, args) =>
            {
                // The DateTime is boxed into an object for the same reporting call used by the
                // other fields.
                AnalyticsClient.EditProfileChange(datePicker.Date, dob, "DateOfBirth");
                dob = datePicker.Date;
            };

            object heightFeet = null;
            heightFeetInput.Focused += (sender, args) =>
            {
                heightFeet = heightFeetInput.SelectedItem;
            };
            heightFeetInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(heightFeetInput.SelectedItem, heightFeet, "HeightFeet");
                heightFeet = heightFeetInput.SelectedItem;
            };

            object heightInches = null;
            heightInchesInput.Focused += (sender, args) =>
            {
                heightInches = heightInchesInput.SelectedItem;
            };
            heightInchesInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(heightInchesInput.SelectedItem, heightInches, "HeightInches");
                heightInches = heightInchesInput.SelectedItem;
            };

            // Weight has no Focused handler, so its old value is the text at the previous unfocus,
            // or null the first time.
            object weight = null;
            weightInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(weightInput.Text, weight, "Weight");
                weight = weightInput.Text;
            };
        }
    }
}
