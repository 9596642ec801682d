// Stand-in for dotMorten.Xamarin.Forms.AutoSuggestBox (not served here): the members velreza calls.
// A text box with a suggestion list. Text set from code raises TextChanged with the reason
// ProgrammaticChange; typing, choosing a suggestion and submitting come from the platform text
// box, which this headless stand-in has none of.
using System;
using System.Collections;
using Xamarin.Forms;

namespace dotMorten.Xamarin.Forms
{
    /// <summary>
    /// Imitates the suggestion box as a bindable view with Text, TextColor and ItemsSource; nothing
    /// here filters or shows the ItemsSource list.
    /// </summary>
    public class AutoSuggestBox : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(AutoSuggestBox), string.Empty,
            propertyChanged: (b, o, n) => ((AutoSuggestBox)b).TextChanged?.Invoke(b, new AutoSuggestBoxTextChangedEventArgs(AutoSuggestionBoxTextChangeReason.ProgrammaticChange)));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(AutoSuggestBox), Color.Default);
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(AutoSuggestBox), null);

        public event EventHandler<AutoSuggestBoxTextChangedEventArgs> TextChanged;
#pragma warning disable CS0067 // raised by the platform text box
        public event EventHandler<AutoSuggestBoxSuggestionChosenEventArgs> SuggestionChosen;
        public event EventHandler<AutoSuggestBoxQuerySubmittedEventArgs> QuerySubmitted;
#pragma warning restore CS0067

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }
    }

    public enum AutoSuggestionBoxTextChangeReason
    {
        UserInput,
        ProgrammaticChange,
    }

    public sealed class AutoSuggestBoxTextChangedEventArgs : EventArgs
    {
        internal AutoSuggestBoxTextChangedEventArgs(AutoSuggestionBoxTextChangeReason reason)
        {
            Reason = reason;
        }

        public AutoSuggestionBoxTextChangeReason Reason { get; }
    }

    public sealed class AutoSuggestBoxSuggestionChosenEventArgs : EventArgs
    {
        /// <summary>
        /// Nothing sets this, so it is always null here; in the library it holds the suggestion the
        /// user chose.
        /// </summary>
        public object SelectedItem { get; }
    }

    public sealed class AutoSuggestBoxQuerySubmittedEventArgs : EventArgs
    {
        /// <summary>
        /// Always null here; in the library it holds the chosen suggestion, if any.
        /// </summary>
        public object ChosenSuggestion { get; }
    }
}
