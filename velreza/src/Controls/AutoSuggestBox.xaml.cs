/*
 * An autosuggest box that filters a full list of strings as the user types and checks whether the
 * final text matches an entry. Text changes made by typing refill ItemsSource with
 * case-insensitive substring matches from FullSource. Choosing a suggestion copies it into Text,
 * and submitting a chosen suggestion drops focus. Assigning a new FullSource clears the text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using dotMorten.Xamarin.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    public partial class AutoSuggestBox : dotMorten.Xamarin.Forms.AutoSuggestBox
    {
        public static readonly BindableProperty FullSourceProperty = BindableProperty.Create(nameof(FullSource),
            typeof(ObservableCollection<string>), typeof(AutoSuggestBox), null, BindingMode.OneWay, propertyChanged:FullSourcePropertyChanged);

        public ObservableCollection<string> FullSource
        {
            get => (ObservableCollection<string>) GetValue(FullSourceProperty);
            set => SetValue(FullSourceProperty, value);
        }

        /// <summary>
        /// Clearing Text on every replacement of the list stops a value picked from the old list
        /// from staying in the box.
        /// </summary>
        private static void FullSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var thisView = (AutoSuggestBox)bindable;
            if (thisView != null)
            {
                thisView.Text = string.Empty;
            };
        }

        /// <summary>
        /// Keeps FullSource order and matches substrings ignoring case; for example, "ru" matches
        /// both "Run" and "Crush". An empty check matches every entry.
        /// </summary>
        private List<string> SearchSource(string check)
        {
            var returnval = new List<string>();
            foreach (var source in FullSource)
            {
                if(source.ToLower().Contains(check.ToLower()))
                {
                    returnval.Add(source);
                }
            }
            return returnval;
        }

        /// <summary>
        /// Reading this property can change Text: on a case-insensitive match, Text is rewritten to
        /// the entry's own casing, so "RUN" becomes "Run" and the result is true.
        /// </summary>
        public bool InputValid
        {
            get
            {
                if(FullSource == null)
                {
                    return false;
                }

                foreach (var source in FullSource)
                {
                    if(source?.ToLower() == Text?.ToLower())
                    {
                        if(source != Text)
                        {
                            Text = source;
                        }
                        return true;
                    }
                }
                return false;
            }
        }


        public AutoSuggestBox()
        {
            InitializeComponent();
        }

        private void AutoSuggestBox_TextChanged(object sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            // Only typing refilters the list; programmatic changes to Text, such as picking a
            // suggestion or the casing fix in InputValid, leave the suggestions unchanged.
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                ((AutoSuggestBox)sender).ItemsSource = SearchSource(((AutoSuggestBox)sender).Text);
        }

        private void AutoSuggestBox_SuggestionChosen(object sender, AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            if (sender != null)
            {
                ((AutoSuggestBox)sender).Text = args?.SelectedItem as string;
            }
        }

        private void AutoSuggestBox_QuerySubmitted(object sender, AutoSuggestBoxQuerySubmittedEventArgs args)
        {
            // Focus is dropped only when a suggestion was chosen, so submitting freely typed text
            // keeps the box focused.
            if (args.ChosenSuggestion != null)
            {
                Unfocus();
            }
        }
    }
}
