/*
 * A scroll view that builds a column of expandable filter groups from a bound list and shows or
 * hides a row of top filter buttons according to a header state. The constructor links each top
 * button to its filter from FilterService and sorts the buttons into a content group and a history
 * group. Setting HeaderState shows one group and picks the filter for the starred button. Changing
 * ItemsSource rebuilds the column, and expanding a group's header scrolls that group to the
 * centre.
 */
using velreza.Infrastructure;
using Galnovik.Api.Client;
using Galnovik.Services.Content;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FiltersStackLayout : ScrollView
    {
        /// <summary>
        /// Buttons made visible only when HeaderState is Content.
        /// </summary>
        List<View> ContentTopBox;
        /// <summary>
        /// Buttons made visible only when HeaderState is History.
        /// </summary>
        List<View> HistoryTopBox;

        public static BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(FiltersStackLayout), defaultValue: default(IEnumerable), propertyChanged: ItemsSourcePropertyChanged, defaultBindingMode: BindingMode.OneWay);
        /// <summary>
        /// The change handler runs only when the value changes, so the top buttons keep their XAML
        /// visibility until a state other than NULL is set.
        /// </summary>
        public static BindableProperty HeaderStateProperty = BindableProperty.Create(nameof(HeaderState), typeof(HeaderStates), typeof(FiltersStackLayout), defaultValue: HeaderStates.NULL, propertyChanged: HeaderStatePropertyChanged, defaultBindingMode: BindingMode.OneWay);
        public static BindableProperty HasTopBoxProperty = BindableProperty.Create(nameof(HasTopBox), typeof(bool), typeof(FiltersStackLayout), defaultValue: default(bool), propertyChanged: HasTopBoxPropertyChanged, defaultBindingMode: BindingMode.OneWay);
        public static BindableProperty StackLayoutPaddingProperty = BindableProperty.Create(nameof(StackLayoutPadding), typeof(Thickness), typeof(FiltersStackLayout), defaultValue: new Thickness(0), propertyChanged: StackLayoutPaddingPropertyChanged, defaultBindingMode: BindingMode.OneWay);

        public FiltersStackLayout()
        {
            InitializeComponent();

            ContentTopBox = new List<View>();
            HistoryTopBox = new List<View>();

            // Top buttons
            if (ApiClientBase.PROD) expertFilterButton.IsVisible = false;
            else ContentTopBox.Add(expertFilterButton);
            expertFilterButton.Filter = FilterService.ExpertFilter;
            ContentTopBox.Add(premiumToggle);
            premiumToggle.Filter1 = FilterService.PremiumFilter;
            premiumToggle.Filter2 = FilterService.NonPremiumFilter;
            ContentTopBox.Add(completedToggle);
            completedToggle.Filter1 = FilterService.CompletedFilter;
            completedToggle.Filter2 = FilterService.NotCompletedFilter;
            HistoryTopBox.Add(pbFilterButton);
            pbFilterButton.Filter = FilterService.PersonalBestFilter;
        }

        public IEnumerable<FilterList<Content>> ItemsSource
        {
            get => (IEnumerable<FilterList<Content>>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public HeaderStates HeaderState
        {
            get => (HeaderStates)GetValue(HeaderStateProperty);
            set => SetValue(HeaderStateProperty, value);
        }

        public bool HasTopBox
        {
            get => (bool)GetValue(HasTopBoxProperty);
            set => SetValue(HasTopBoxProperty, value);
        }

        public Thickness StackLayoutPadding
        {
            get => (Thickness)GetValue(StackLayoutPaddingProperty);
            set => SetValue(StackLayoutPaddingProperty, value);
        }

        private static void ItemsSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (FiltersStackLayout)bindable;

            // Clearing first means a null or empty source leaves an empty column instead of the
            // previous groups.
            layout.filterStack.Children.Clear();

            if (newValue != null)
            {
                // Counting through Cast<object> works for any IEnumerable, so an empty source of
                // any element type returns here.
                if (((IEnumerable)newValue).Cast<object>().Count() == 0) return;

                if (newValue is IEnumerable<FilterList<Content>> contentFilterList)
                {
                    foreach (var filters in contentFilterList)
                    {
                        // Groups with no options are skipped so no empty expander is shown.
                        if (filters.Filters.Count == 0) continue;

                        // FilterTapped is passed as the expand callback, so opening this group
                        // scrolls it into view.
                        layout.filterStack.Children.Add(new Frame { Padding = new Thickness(16, 8), BackgroundColor = Color.Transparent, Content = new ExpandableFilter { HeaderText = filters.Name, Options = filters.Filters, HeaderExpanded = layout.FilterTapped } });
                    }
                }
                else if (newValue is IEnumerable<FilterList<ResultEntry>> resultFilterList)
                {
                    foreach (var filters in resultFilterList)
                    {
                        if (filters.Filters.Count == 0) continue;

                        layout.filterStack.Children.Add(new Frame { Padding = new Thickness(16, 8), BackgroundColor = Color.Transparent, Content = new ExpandableFilter { HeaderText = filters.Name, Options = filters.Filters, HeaderExpanded = layout.FilterTapped } });
                    }
                }
            }
        }

        private static void HeaderStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (FiltersStackLayout)bindable;

            if (newValue != null)
            {
                var newState = (HeaderStates)newValue;

                switch (newState)
                {
                    // Content and any other value, NULL included, fall through to the content
                    // favourites filter.
                    case HeaderStates.Content:
                    default:
                        layout.starredFilterButton.Filter = FilterService.ContentFavoriteFilter;
                        break;
                    case HeaderStates.History:
                        layout.starredFilterButton.Filter = FilterService.ResultFavoriteFilter;
                        break;
                }

                // Each view is shown only when the state matches its group: History shows
                // HistoryTopBox and hides ContentTopBox, and NULL hides both groups.
                foreach (View view in layout.ContentTopBox)
                    view.IsVisible = newState == HeaderStates.Content;
                foreach (View view in layout.HistoryTopBox)
                    view.IsVisible = newState == HeaderStates.History;
            }
        }

        private static void HasTopBoxPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (FiltersStackLayout)bindable;

            if (newValue != null)
            {
                // Shows or hides the extraFilter element directly, with no other side effects.
                layout.extraFilter.IsVisible = (bool)newValue;
            }
        }

        private static void StackLayoutPaddingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (FiltersStackLayout)bindable;

            if (newValue != null)
            {
                // The padding is applied to the inner filterStackLayout, not to the scroll view
                // itself.
                layout.filterStackLayout.Padding = (Thickness)newValue;
            }
        }

        private void FilterTapped(ExpandableFilter filter)
        {
            // The scroll task is not awaited, so the handler returns at once while the scroll
            // animates and centres the filter.
            this.ScrollToAsync(filter, ScrollToPosition.Center, true);
        }

        /// <summary>
        /// NULL is the bindable default and matches neither button group.
        /// </summary>
        public enum HeaderStates
        {
            NULL,
            Content,
            History
        }
    }
}
