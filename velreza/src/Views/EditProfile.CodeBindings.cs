/*
 * Binds an edit-profile page's controls to view-model properties in code and reports each field
 * edit to analytics. The constructor first binds every control by property name, using two-way
 * bindings for editable fields, so the page's BindingContext must expose those names. It then
 * gives each field a pair of focus handlers: Focused stores the current value in a captured local,
 * and Unfocused passes the new and stored values to AnalyticsClient.EditProfileChange, then
 * refreshes the stored value. The city box also blocks entry until its city list is filled, using
 * the showingCityPopup flag, and AutofillHints gives an empty feet picker a default value.
 */
using System;
using Galnovik.XamarinForms.Components;
using velreza.Analytics;
using velreza.Controls;
using velreza.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditProfile : TopBarPageBase
    {
        public EditProfile()
        {
            // This must run before any binding below, because it creates the named controls that
            // the bindings and handlers use.
            InitializeComponent();

            #region From View Model To View

            #region Binds

            //Main Image
            profilePic.SetBinding(Image.SourceProperty, nameof(EditProfileViewModel.ProfilePic));

            //Edit Image
            var editProfilePicTap = new TapGestureRecognizer();
            // The recognizer carries the command binding, so tapping heYesEdit runs
            // EditProfilePicCommand.
            editProfilePicTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(EditProfileViewModel.EditProfilePicCommand));
            heYesEdit.GestureRecognizers.Add(editProfilePicTap);

            //Title
            usernameInput.SetBinding(InputView.TextProperty, nameof(EditProfileViewModel.DisplayName), BindingMode.TwoWay);

            //City
            citySuggester.SetBinding(AutoSuggestBox.TextProperty, nameof(EditProfileViewModel.LocationCity), BindingMode.TwoWay);

            // FullSource holds the complete city list, and the Focused handler copies it into
            // ItemsSource when the box is entered.
            citySuggester.SetBinding(AutoSuggestBox.FullSourceProperty, nameof(EditProfileViewModel.Cities));

            citySuggester.SetBinding(AutoSuggestBox.TextProperty, nameof(EditProfileViewModel.LocationCity), BindingMode.TwoWay);

            // The city handler reads an empty Cities list as a sign that no state has been chosen
            // yet.
            stateInput.SetBinding(Picker.ItemsSourceProperty, nameof(EditProfileViewModel.States));

            stateInput.SetBinding(Picker.SelectedItemProperty, nameof(EditProfileViewModel.LocationState), BindingMode.TwoWay);

            //FirstName
            firstNameInput.SetBinding(InputView.TextProperty, nameof(EditProfileViewModel.FirstName), BindingMode.TwoWay);

            //LastName
            lastNameInput.SetBinding(InputView.TextProperty, nameof(EditProfileViewModel.LastName), BindingMode.TwoWay);

            //Gender
            genderInput.SetBinding(Picker.SelectedItemProperty, nameof(EditProfileViewModel.Gender), BindingMode.TwoWay);

            //DOB
            datePicker.SetBinding(DatePicker.DateProperty, nameof(EditProfileViewModel.DateOfBirth), BindingMode.TwoWay);

            //DOB Label Color
            dobLabel.SetBinding(VisualElement.BackgroundColorProperty, nameof(EditProfileViewModel.DOBColor));

            //Height Feet
            heightFeetInput.SetBinding(Picker.SelectedItemProperty, nameof(EditProfileViewModel.HeightFeet), BindingMode.TwoWay);

            //Height Inches
            heightInchesInput.SetBinding(Picker.SelectedItemProperty, nameof(EditProfileViewModel.HeightInches), BindingMode.TwoWay);

            //Weight
            weightInput.SetBinding(InputView.TextProperty, nameof(EditProfileViewModel.Weight), BindingMode.TwoWay);

            //Email
            emailLabel.SetBinding(Label.TextProperty, nameof(EditProfileViewModel.Email));

            //Buttons
            //Save
            acceptButton.SetBinding(PillButton.CommandProperty, nameof(EditProfileViewModel.SubmitCommand));
            discardButton.SetBinding(PillButton.CommandProperty, nameof(EditProfileViewModel.CancelCommand));

            #endregion Binds

            #endregion From View Model To View

            #region From View To View Model

            // These locals are captured by the lambdas below, so each field's snapshot lives as
            // long as the page; each stays null until its field is first focused.
            string? username = null;
            string? city = null;
            object? state = null;

            usernameInput.Focused += (sender, args) =>
            {
                username = usernameInput.Text;
            };

            // Example: the field is focused holding "Sam" and left holding "Sammy", so
            // EditProfileChange("Sammy", "Sam", "DisplayName") runs and the snapshot becomes
            // "Sammy".
            usernameInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(usernameInput.Text, username, nameof(EditProfileViewModel.DisplayName));
                username = usernameInput.Text;
            };

            // This handler is async void, so its awaits finish after the event has returned.
            citySuggester.Focused += async (sender, args) =>
            {
                // The handler does nothing if focus has already moved on by the time it runs.
                if (citySuggester.IsFocused)
                {
                    // While the alert is showing, the empty-list check is skipped so a second
                    // alert cannot stack on top of the first.
                    if (!showingCityPopup)
                    {
                        if (citySuggester is null || citySuggester.FullSource is null || citySuggester.FullSource.Count == 0)
                        {
                            showingCityPopup = true;
                            // Focus is dropped so the user cannot type a city until a state has
                            // filled FullSource; this also raises the Unfocused handler below.
                            citySuggester.Unfocus();
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await Application.Current.MainPage.DisplayAlert(string.Empty, "Please select your state before your city.", "OK");
                                // The flag is cleared only after the user dismisses the alert.
                                showingCityPopup = false;
                            });
                            return;
                        }
                    }

                    // Entering the box shows the full list, and the text at entry becomes the old
                    // value for analytics.
                    citySuggester.ItemsSource = citySuggester.FullSource;
                    city = citySuggester.Text;
                }
            };

            citySuggester.Unfocused += (sender, args) =>
            {
                //Set cityInput field to empty if the input is invalid when unfocused
                if (!citySuggester.IsFocused && !citySuggester.InputValid)
                {
                    // Invalid text is cleared before logging, so analytics records an empty string
                    // rather than the invalid entry; the two-way binding also pushes the empty
                    // string to LocationCity.
                    citySuggester.Text = string.Empty;
                }

                // Unlike the other fields, the city snapshot is not refreshed here; it is reset on
                // the next focus instead.
                AnalyticsClient.EditProfileChange(citySuggester.Text, city, nameof(EditProfileViewModel.LocationCity));
            };

            stateInput.Focused += (sender, args) =>
            {
                state = stateInput.SelectedItem;
            };

            stateInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(stateInput.SelectedItem, state, nameof(EditProfileViewModel.LocationState));
                state = stateInput.SelectedItem;
            };

            string? firstName = null;
            firstNameInput.Focused += (sender, args) =>
            {
                firstName = firstNameInput.Text;
            };

            firstNameInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(firstNameInput.Text, firstName, nameof(EditProfileViewModel.FirstName));
                firstName = firstNameInput.Text;
            };

            string? lastName = null;
            lastNameInput.Focused += (sender, args) =>
            {
                lastName = lastNameInput.Text;
            };

            lastNameInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(lastNameInput.Text, lastName, nameof(EditProfileViewModel.LastName));
                lastName = lastNameInput.Text;
            };

            object? gender = null;

            genderInput.Focused += (sender, args) =>
            {
                gender = genderInput.SelectedItem;
            };

            genderInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(genderInput.SelectedItem, gender, nameof(EditProfileViewModel.Gender));
                gender = genderInput.SelectedItem;
            };

            object? dob = null;
            datePicker.Focused += (sender, args) =>
            {
                // 1900-01-01 is treated as no date set, and the picker jumps to 1980-01-01 so it
                // opens near a likely birth year; the two-way binding writes this date back to
                // DateOfBirth.
                if (datePicker.Date == new DateTime(1900, 1, 1))
                    datePicker.Date = new DateTime(1980, 1, 1);
                // The snapshot is taken after the substitution, so the switch from 1900 to 1980 is
                // not logged as a user edit.
                dob = datePicker.Date;
            };

            datePicker.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(datePicker.Date, dob, nameof(EditProfileViewModel.DateOfBirth));
                dob = datePicker.Date;
            };

            // Picker snapshots are typed object because SelectedItem is untyped.
            object? heightFeet = null;
            heightFeetInput.Focused += (sender, args) =>
            {
                heightFeet = heightFeetInput.SelectedItem;
            };

            heightFeetInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(heightFeetInput.SelectedItem, heightFeet, nameof(EditProfileViewModel.HeightFeet));
                heightFeet = heightFeetInput.SelectedItem;
            };

            object? heightInches = null;
            heightInchesInput.Focused += (sender, args) =>
            {
                heightInches = heightInchesInput.SelectedItem;
            };

            heightInchesInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(heightInchesInput.SelectedItem, heightInches, nameof(EditProfileViewModel.HeightInches));
                heightInches = heightInchesInput.SelectedItem;
            };

            object? weight = null;
            weightInput.Focused += (sender, args) =>
            {
                weight = weightInput.Text;
            };

            weightInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(weightInput.Text, weight, nameof(EditProfileViewModel.Weight));
                weight = weightInput.Text;
            };

            #endregion From View To View Model
        }

        /// <summary>
        /// Matches the signature of a focus event handler: when the feet picker gains focus with
        /// nothing selected (SelectedIndex -1), "5 ft" is preselected, and the two-way binding
        /// writes it to HeightFeet.
        /// </summary>
        private void AutofillHints(object sender, FocusEventArgs args)
        {
            if (heightFeetInput.IsFocused && heightFeetInput.SelectedIndex == -1)
            {
                // The selection takes effect only if "5 ft" is one of the picker's items.
                heightFeetInput.SelectedItem = "5 ft";
            }
        }
    }
}
