/*
 * Shows one filter as a toggle button and keeps its state in step with a bound collection of
 * active filters, which holds either content filters or result-history filters. A click adds the
 * filter to the collection of its kind, or removes it if the button is already toggled. The
 * collection's CollectionChanged event then recomputes Toggled, sets the background to the theme's
 * primary color or to DisabledColor, and raises the Clicked handler. Membership is matched by Name
 * and FilterGroup, and a match replaces Filter with the collection's own instance. Toggled is
 * computed only when a collection is assigned or changes, not when Filter is set, so Filter needs
 * to be set before the collections bind.
 */
using velreza.Infrastructure;
using Galnovik.Services.Content;
using Galnovik.XamarinForms.Themes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpandableFilterButton : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Clicked; the same handler is also attached to the inner button's
        /// Clicked event.
        /// </summary>
        private EventHandler clicked;
        private object filter;


        /// <summary>
        /// Two-way, so a collection created in ButtonClicked flows back to the binding source.
        /// </summary>
        public static readonly BindableProperty ActiveContentFiltersProperty =
            BindableProperty.Create(
                "ActiveContentFilters",
                typeof(ObservableCollection<ContentFilter<Content>>),
                typeof(ExpandableFilterButton),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: ActiveContentFiltersPropertyChanged);
        public static readonly BindableProperty ActiveResultFiltersProperty =
            BindableProperty.Create(
                "ActiveResultFilters",
                typeof(ObservableCollection<HistoryFilter<ResultEntry>>),
                typeof(ExpandableFilterButton),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: ActiveResultFiltersPropertyChanged);

        /// <summary>
        /// The default comes from the dark theme's BackgroundDarkPrimary color, and the binding is
        /// applied once.
        /// </summary>
        public static readonly BindableProperty DisabledColorProperty =
            BindableProperty.Create(
                "DisabledColor",
                typeof(Color),
                typeof(ExpandableFilterButton),
                DarkTheme.GetXColorByName("BackgroundDarkPrimary"),
                BindingMode.OneTime,
                propertyChanged: DisabledColorPropertyChanged);

        public ExpandableFilterButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Written only where membership is recomputed: the property-changed callbacks and the
        /// collection-changed handlers.
        /// </summary>
        public bool Toggled
        {
            get; private set;
        }
        /// <summary>
        /// Each assignment adds the handler to button.Clicked, so two assignments attach both
        /// handlers; the stored handler is also called directly, with null args, after every change
        /// to either active collection.
        /// </summary>
        public EventHandler Clicked
        {
            private get => clicked;
            set
            {
                button.Clicked += value;
                clicked = value;
            }
        }
        /// <summary>
        /// Assigning also sets the button label from the filter's Name when the value is a
        /// ContentFilter&lt;Content&gt; or a HistoryFilter&lt;ResultEntry&gt;; any other value
        /// leaves the text unchanged.
        /// </summary>
        public object Filter
        {
            get => filter;
            set
            {
                filter = value;
                if (value is ContentFilter<Content> filterContent)
                    button.Text = filterContent.Name;
                else if (value is HistoryFilter<ResultEntry> filterResult)
                    button.Text = filterResult.Name;
            }
        }
        public ObservableCollection<ContentFilter<Content>> ActiveContentFilters
        {
            get => (ObservableCollection<ContentFilter<Content>>)GetValue(ActiveContentFiltersProperty);
            set => SetValue(ActiveContentFiltersProperty, value);
        }
        /// <summary>
        /// For a non-null collection, computes the starting toggle state and color, then subscribes
        /// to its changes; a null new value leaves the state as it was.
        /// </summary>
        static void ActiveContentFiltersPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ExpandableFilterButton control = (ExpandableFilterButton)bindable;
            if (newValue != null)
            {
                control.ActiveContentFilters = (ObservableCollection<ContentFilter<Content>>)newValue;

                control.Toggled = control.ActiveContentFiltersContains(control.Filter);
                control.BackgroundColor = control.Toggled ? DarkTheme.GetXColorByName("PrimaryMain") : control.DisabledColor;


                control.ActiveContentFilters.CollectionChanged += control.ActiveContentFiltersChanged;
            }
        }
        public ObservableCollection<HistoryFilter<ResultEntry>> ActiveResultFilters
        {
            get => (ObservableCollection<HistoryFilter<ResultEntry>>)GetValue(ActiveResultFiltersProperty);
            set => SetValue(ActiveResultFiltersProperty, value);
        }
        static void ActiveResultFiltersPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ExpandableFilterButton control = (ExpandableFilterButton)bindable;
            if (newValue != null)
            {
                control.ActiveResultFilters = (ObservableCollection<HistoryFilter<ResultEntry>>)newValue;

                control.Toggled = control.ActiveResultFiltersContains(control.Filter);
                control.BackgroundColor = control.Toggled ? DarkTheme.GetXColorByName("PrimaryMain") : control.DisabledColor;


                control.ActiveResultFilters.CollectionChanged += control.ActiveResultFiltersChanged;
            }
        }
        /// <summary>
        /// Adds or removes Filter in the collection of its kind; the button's look is updated by
        /// the collection-changed handler that this add or remove triggers. A missing collection is
        /// created first, and assigning it runs the property-changed callback, which subscribes to
        /// it.
        /// </summary>
        void ButtonClicked(object sender, EventArgs e)
        {
            if (ActiveContentFilters == null)
                ActiveContentFilters = new ObservableCollection<ContentFilter<Content>>();
            if(ActiveResultFilters == null)
                ActiveResultFilters = new ObservableCollection<HistoryFilter<ResultEntry>>();

            if (Filter is ContentFilter<Content> contentFilter)
            {
                if (Toggled)
                    ActiveContentFilters?.Remove(contentFilter);
                else
                    ActiveContentFilters?.Add(contentFilter);
            }
            else if(Filter is HistoryFilter<ResultEntry> resultFilter)
            {
                if (Toggled)
                    ActiveResultFilters?.Remove(resultFilter);
                else
                    ActiveResultFilters?.Add(resultFilter);
            }
        }
        /// <summary>
        /// Because Clicked is raised here, a subscriber is called once for the raw button click and
        /// again after the collection changes.
        /// </summary>
        void ActiveContentFiltersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

            Toggled = ActiveContentFiltersContains(Filter);
            BackgroundColor = Toggled ? DarkTheme.GetXColorByName("PrimaryMain") : DisabledColor;
            Clicked?.Invoke(this, null);
        }
        /// <summary>
        /// Matches by Name and FilterGroup, not by reference. For example, a Filter named "A" in
        /// group G matches an active entry with the same name and group, and Filter is then
        /// reassigned to that entry, so a later Remove uses the instance the collection holds.
        /// Returns false when the argument is not a ContentFilter&lt;Content&gt;.
        /// </summary>
        public bool ActiveContentFiltersContains(object filter)
        {
            if (ActiveContentFilters == null)
                return false;

            foreach (var activeFilter in ActiveContentFilters)
            {
                if (filter is ContentFilter<Content> filterContentControl)
                {
                    if (filterContentControl.Name == activeFilter.Name && filterContentControl.FilterGroup == activeFilter.FilterGroup)
                    {
                        Filter = activeFilter;
                        return true;
                    }
                }
            }
            return false;
        }
        void ActiveResultFiltersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

            Toggled = ActiveResultFiltersContains(Filter);
            BackgroundColor = Toggled ? DarkTheme.GetXColorByName("PrimaryMain") : DisabledColor;
            Clicked?.Invoke(this, null);
        }
        /// <summary>
        /// Uses the same matching rule as ActiveContentFiltersContains, checking a
        /// HistoryFilter&lt;ResultEntry&gt; against ActiveResultFilters.
        /// </summary>
        public bool ActiveResultFiltersContains(object filter)
        {
            if (ActiveResultFilters == null)
                return false;

            foreach (var activeFilter in ActiveResultFilters)
            {
                if (filter is HistoryFilter<ResultEntry> filterResultControl)
                {
                    if (filterResultControl.Name == activeFilter.Name && filterResultControl.FilterGroup == activeFilter.FilterGroup)
                    {
                        Filter = activeFilter;
                        return true;
                    }
                }
            }
            return false;
        }
        public Color DisabledColor
        {
            get => (Color)GetValue(DisabledColorProperty);
            set => SetValue(DisabledColorProperty, value);
        }
        /// <summary>
        /// Repaints only while the button is not toggled; a toggled button keeps the primary color
        /// and takes the new DisabledColor when it is next untoggled.
        /// </summary>
        static void DisabledColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ExpandableFilterButton control = (ExpandableFilterButton)bindable;
            if (control != null)
            {
                if (newValue != oldValue)
                {
                    if (!control.Toggled)
                        control.BackgroundColor = (Color)newValue;
                }
            }
        }
    }
}
