/*
 * Makes the location page's city input usable only after a state has filled the city suggester's
 * source, and reports each city and state change to analytics. Focus handlers record the value
 * held when editing starts. Unfocus handlers send the new value alongside that recorded one.
 */
using velreza.ViewModels;
using Galnovik.XamarinForms.Converters;
using Prism.Navigation;
using System;
using velreza.Analytics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Questionnaire_Location : Controls.TopBarPageBase
    {
        /// <summary>
        /// While the state-first alert is showing, later focus events skip the empty-source check,
        /// so alerts don't stack.
        /// </summary>
        bool showingCityPopup;

        public Questionnaire_Location()
        {
            InitializeComponent();


            // Shared by both city handlers: it holds the text at focus time so the unfocus report
            // can compare old and new.
            string city = null;
            citySuggester.Focused += async (sender, args) =>
            {
                if (citySuggester.IsFocused)
                {
                    if(!showingCityPopup) {
                        if(citySuggester == null || citySuggester.FullSource == null || citySuggester.FullSource.Count == 0)
                        {
                            showingCityPopup = true;
                            // Dropping focus before the alert stops typing into a suggester that
                            // has no source.
                            citySuggester.Unfocus();
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await Prism.PrismApplicationBase.Current.MainPage.DisplayAlert(string.Empty, "Please select your state before your city.", "OK");
                                showingCityPopup = false;
                            });
                            return;
                        }
                    }

                    citySuggester.ItemsSource = citySuggester.FullSource;
                    city = citySuggester.Text;
                }
                
            };

            citySuggester.Unfocused += (sender, args) =>
            {
                // Text not marked valid by the suggester is cleared before reporting, so only
                // accepted cities remain.
                if(!citySuggester.IsFocused && !citySuggester.InputValid)
                {
                    citySuggester.Text = string.Empty;
                }
                AnalyticsClient.EditProfileChange(citySuggester.Text, city, "LocationCity");
            };

            #region Fix line spacing issues on iOS
            if (Device.RuntimePlatform == Device.iOS)
            {
                cityLine.BackgroundColor = Color.Transparent;
                stateLine.Margin = new Thickness(0, 9, 0, -9);
            }
            #endregion

            object state = null;
            stateInput.Focused += (sender, args) =>
            {
                state = stateInput.SelectedItem;
            };

            stateInput.Unfocused += (sender, args) =>
            {
                AnalyticsClient.EditProfileChange(stateInput.SelectedItem, state, "LocationState");
                // Resetting the baseline makes any later unfocus compare against the latest
                // selection.
                state = stateInput.SelectedItem;
            };
        }
    }
}
