/*
 * A Xamarin.Forms control that shows the active content or history filters as removable chips,
 * with a count badge, a sort picker and optional filter and layout buttons. Each bindable property
 * pushes its value into a named XAML element through its change callback. The constructor fills
 * the picker and writes user picks back into the static SortingMethod, while SortBy moves the
 * picker from outside. Setting ActiveFilters rebuilds the chip row and badge from scratch; tapping
 * a chip's close icon removes that filter from the same list, runs ChipCommand and reports the
 * removal to analytics. InitializeComponent must run before any named element is touched.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Galnovik.Services.Content;
using velreza.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static velreza.Infrastructure.FilterService;
using static velreza.Infrastructure.SortingService;
using Galnovik;
using Galnovik.XamarinForms.Themes;
using velreza.Analytics;
using velreza.Infrastructure;
using XF.Material.Forms.UI;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChipFilter
    {
        /// <summary>
        /// Number of chips built by the last ActiveFilters rebuild; it is set only in
        /// ActiveFiltersPropertyChanged and feeds the badge text.
        /// </summary>
        int numOfChips;

        public ChipFilter()
        {
            // Creates the named elements (sortPicker, chipLayout, filteredNumPill and others) that
            // every later line and every property callback dereferences.
            InitializeComponent();

            filteredNumPill.PillRenderer.PadLeft = false;
            filteredNumPill.PillRenderer.PadRight = false;

            // The order of these labels fixes the meaning of indices 0, 1 and 2 in both switches
            // below and in SortByPropertyChanged, so all of them must change together.
            var sortMethods = new List<string>
            {
                $"Sort by {NewestFilter.Name}",
               $"Sort by {AlphabeticalFilter.Name}",
               $"Sort by {DatePlayedFilter.Name}"
            };
            sortPicker.ItemsSource = sortMethods;

            // A SortingMethod whose Name matches none of the three cases leaves the picker's
            // selection unchanged.
            if (SortingMethod != null && SortingMethod.SortFunction != null)
            {
                switch (SortingMethod.Name)
                {
                    case "Newest":
                        sortPicker.SelectedIndex = 0;
                        break;
                    case "Alphabetical":
                        sortPicker.SelectedIndex = 1;
                        break;
                    case "Date Played":
                       sortPicker.SelectedIndex = 2;
                        break;
                }
            }
            else
            {
                sortPicker.SelectedIndex = 1;  // Alphabetical is the default
            }

            // Subscribed only after the initial SelectedIndex is set, so the constructor's own
            // selection does not write SortingMethod back. Later changes, including those made by
            // SortByPropertyChanged, do.
            sortPicker.ItemSelected += (_, args) =>
            {
                switch (args.SelectedIndex)
                {
                    case 0:
                        SortingMethod = NewestFilter;
                        break;
                    case 1:
                        SortingMethod = AlphabeticalFilter;
                        break;
                    case 2:
                        SortingMethod = DatePlayedFilter;
                        break;
                }
            };

            // Holds the picker label seen at the last focus or unfocus, so analytics can report
            // the previous choice alongside the new one.
            object sortingMethod = null;

            sortPicker.Focused += (sender, args) =>
            {
                // Taken before the user picks anything, so it is the value the sort is changing
                // from.
                sortingMethod = sortPicker.ItemsSource[sortPicker.SelectedIndex];
            };

            sortPicker.Unfocused += (sender, args) =>
            {
                // Reports the current label and the one recorded at focus, even when both are the
                // same. It then updates the record, so the next focus-less unfocus compares
                // against this value.
                AnalyticsClient.SortChanged(sortPicker.ItemsSource[sortPicker.SelectedIndex], sortingMethod, GalnovikViewModelBase.CurrentPageName);
                sortingMethod = sortPicker.ItemsSource[sortPicker.SelectedIndex];
            };
        }

        public static readonly BindableProperty FilterButtonCommandProperty =
            BindableProperty.Create(propertyName: nameof(FilterButtonCommand),
                returnType: typeof(ICommand),
                declaringType: typeof(ChipFilter),
                defaultValue: null, defaultBindingMode: BindingMode.OneWay,
                propertyChanged: FilterButtonCommandPropertyChanged);
        /// <summary>
        /// A null new value is ignored, so clearing the binding leaves the previously assigned
        /// command on filterButton.
        /// </summary>
        static void FilterButtonCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ChipFilter)bindable;
            if (newValue != null)
                target.filterButton.Command = (ICommand)newValue;
        }

        public ICommand FilterButtonCommand
        {
            get { return (ICommand)GetValue(FilterButtonCommandProperty); }
            set { SetValue(FilterButtonCommandProperty, value); }
        }

        /// <summary>
        /// Has no change callback; the chip close commands read it at tap time, so they always use
        /// the latest bound command.
        /// </summary>
        public static readonly BindableProperty ChipCommandProperty =
            BindableProperty.Create(propertyName: nameof(ChipCommand),
                returnType: typeof(ICommand),
                declaringType: typeof(ChipFilter),
                defaultValue: null);

        public ICommand ChipCommand
        {
            get { return (ICommand)GetValue(ChipCommandProperty); }
            set { SetValue(ChipCommandProperty, value); }
        }

        /// <summary>
        /// Two-way with no default, so it starts null and the chip row stays empty until a list is
        /// bound.
        /// </summary>
        public static readonly BindableProperty ActiveFiltersProperty =
            BindableProperty.Create(propertyName: nameof(ActiveFilters),
                returnType: typeof(List<object>),
                declaringType: typeof(ChipFilter),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: ActiveFiltersPropertyChanged);
        static void ActiveFiltersPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ChipFilter)bindable;
            if (target != null)
            {
                // Resets the count and clears the row first, so the chips always mirror exactly
                // the new list and never pile up across rebinds.
                target.numOfChips = 0;
                target.chipLayout.Children.Clear();

                // A null value, or a value that is not a List<object>, leaves the row empty and
                // the badge hidden.
                if (newValue is List<object> filters)
                {
                    if (filters.Count > 0)
                    {
                        // The first element's type picks the branch, and the foreach casts every
                        // element to that same type, so the list must hold one filter kind only. A
                        // first element of any other type produces no chips.
                        if (filters[0] is ContentFilter<Content>)
                        {
                            foreach (ContentFilter<Content> filter in filters)
                            {
                                // For the all-workout-types game with NonPremiumFilter, the chip
                                // gets no close image or command, so the user cannot remove it
                                // here. It also uses Margin instead of the Padding given to the
                                // other chips.
                                if (PlaybackService.gameType == ContentTypes.WorkoutTypes.AllWorkoutTypes && filter == NonPremiumFilter)
                                {
                                    var premiumChip = new MaterialChip
                                    {
                                        Text = filter.Name,
                                        BackgroundColor = DarkTheme.GetXColorByName("PrimaryMain"),
                                        TextColor = DarkTheme.GetXColorByName("TextLightPrimary"),
                                        Margin = new Thickness(8, 4),
                                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 18 : 12
                                    };

                                    target.chipLayout.Children.Add(premiumChip);
                                }
                                else
                                {
                                    var chip = new MaterialChip
                                    {
                                        Text = filter.FilterGroup == (int)ContentFilter<Content>.FilterGroups.Favorite ? "Starred" : filter.Name,
                                        BackgroundColor = DarkTheme.GetXColorByName("PrimaryMain"),
                                        TextColor = DarkTheme.GetXColorByName("TextLightPrimary"),
                                        Padding = new Thickness(0, 4, 8, 4),
                                        ActionImageTintColor = Color.White,
                                        ActionImage = ImageSource.FromFile(LBImage.Get("Login.close.png")),
                                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 18 : 12
                                    };

                                    // Removes the filter from the bound list in place. The
                                    // property is not reassigned, so ActiveFiltersPropertyChanged
                                    // does not run again. ChipCommand then receives the removed
                                    // filter, and analytics records the removal with its group
                                    // name and a false flag.
                                    chip.ActionImageTappedCommand = new Command(() =>
                                    {
                                        target.ActiveFilters.Remove(filter);
                                        target.ChipCommand?.Execute(filter);
                                        AnalyticsClient.FilterApplied(ContentTypes.ToString(PlaybackService.gameType, false), filter.Name, ((ContentFilter<Content>.FilterGroups)filter.FilterGroup).ToString(), false, GalnovikViewModelBase.CurrentPageName);
                                    });

                                    // Removes the tapped chip view directly, since the list
                                    // mutation above does not trigger a rebuild.
                                    chip.ActionImageTapped += (sender, args) => target.chipLayout.Children.Remove((View)sender);

                                    target.chipLayout.Children.Add(chip);
                                }

                                target.numOfChips++;
                            }
                        }
                        else if (filters[0] is HistoryFilter<ResultEntry>)
                        {
                            // Same chip construction and removal flow as the content branch,
                            // without the premium exception.
                            foreach (HistoryFilter<ResultEntry> filter in filters)
                            {
                                var chip = new MaterialChip
                                {
                                    Text = filter.FilterGroup == (int)HistoryFilter<ResultEntry>.FilterGroups.Favorite ? "Starred" : filter.Name,
                                    BackgroundColor = DarkTheme.GetXColorByName("PrimaryMain"),
                                    TextColor = DarkTheme.GetXColorByName("TextLightPrimary"),
                                    Padding = new Thickness(0, 4, 8, 4),
                                    ActionImageTintColor = Color.White,
                                    ActionImage = ImageSource.FromFile(LBImage.Get("Login.close.png")),
                                    FontSize = Device.Idiom == TargetIdiom.Tablet ? 18 : 12
                                };

                                chip.ActionImageTappedCommand = new Command(() =>
                                {
                                    target.ActiveFilters.Remove(filter);
                                    target.ChipCommand?.Execute(filter);
                                    AnalyticsClient.FilterApplied(ContentTypes.ToString(PlaybackService.gameType, false), filter.Name, ((HistoryFilter<ResultEntry>.FilterGroups)filter.FilterGroup).ToString(), false, GalnovikViewModelBase.CurrentPageName);
                                });

                                chip.ActionImageTapped += (sender, args) => target.chipLayout.Children.Remove((View)sender);

                                target.chipLayout.Children.Add(chip);

                                target.numOfChips++;
                            }
                        }
                    }
                }

                // The badge shows the chip count. For example, three filters give "3"; an empty or
                // unusable list hides the frame.
                if (target.numOfChips > 0)
                {
                    target.filteredNumFrame.IsVisible = true;
                    target.filteredNumLabel.Text = target.numOfChips.ToString();
                }
                else
                {
                   target.filteredNumFrame.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Returns the same list instance that the chip close commands mutate, so the binding
        /// source sees removals without a new assignment.
        /// </summary>
        public List<object> ActiveFilters
        {
            get { return (List<object>)GetValue(ActiveFiltersProperty); }
            set { SetValue(ActiveFiltersProperty, value); }
        }

        /// <summary>
        /// Declared as int but cast to SortMethod in the callback. The callback does not run for
        /// the default 0, so the constructor's initial selection stands until a different value is
        /// bound.
        /// </summary>
        public static readonly BindableProperty SortByProperty =
            BindableProperty.Create(propertyName: nameof(SortBy),
                returnType: typeof(int),
                declaringType: typeof(ChipFilter),
                defaultValue: 0,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: SortByPropertyChanged);
        static void SortByPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ChipFilter)bindable;

            if (newValue != null)
            {
                // Values matching no case leave the picker unchanged. Setting SelectedIndex fires
                // ItemSelected, which also updates the shared SortingMethod.
                switch ((SortMethod)newValue)
                {
                    case SortMethod.Newest:
                        target.sortPicker.SelectedIndex = 0;
                        break;
                    case SortMethod.Alphabetical:
                        target.sortPicker.SelectedIndex = 1;
                        break;
                    case SortMethod.DatePlayed:
                        target.sortPicker.SelectedIndex = 2;
                        break;
                }
            }
        }

        public int SortBy
        {
            get => (int)GetValue(SortByProperty);
            set => SetValue(SortByProperty, value);
        }

        public static readonly BindableProperty LayoutButtonEnabledProperty =
            BindableProperty.Create(propertyName: nameof(LayoutButtonEnabled),
                returnType: typeof(bool),
                declaringType: typeof(ChipFilter),
                defaultValue: false, defaultBindingMode: BindingMode.OneWay,
                propertyChanged: LayoutButtonEnabledPropertyChanged);
        /// <summary>
        /// The callback does not run for the default false, so the button's initial visibility and
        /// the sort stack's initial span come from the XAML.
        /// </summary>
        static void LayoutButtonEnabledPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ChipFilter)bindable;
            if (newValue != null)
            {
                var enabled = (bool)newValue;
                target.changeLayoutButton.IsVisible = enabled;
                // The sort stack takes two grid columns when the layout button is shown and all
                // three when it is hidden.
                Grid.SetColumnSpan(target.sortStack, enabled ? 2 : 3);
            }
        }

        public bool LayoutButtonEnabled
        {
            get { return (bool)GetValue(LayoutButtonEnabledProperty); }
            set { SetValue(LayoutButtonEnabledProperty, value); }
        }

        public static readonly BindableProperty LayoutButtonCommandProperty =
            BindableProperty.Create(propertyName: nameof(LayoutButtonCommand),
                returnType: typeof(ICommand),
                declaringType: typeof(ChipFilter),
                defaultValue: null, defaultBindingMode: BindingMode.OneWay,
                propertyChanged: LayoutButtonCommandPropertyChanged);
        /// <summary>
        /// Unlike the filter button, a null command is assigned as is, which clears
        /// changeLayoutButton's command.
        /// </summary>
        static void LayoutButtonCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ChipFilter)bindable;
            if (target != null)
                target.changeLayoutButton.Command = (ICommand)newValue;
        }

        public ICommand LayoutButtonCommand
        {
            get { return (ICommand)GetValue(LayoutButtonCommandProperty); }
            set { SetValue(LayoutButtonCommandProperty, value); }
        }

        /// <summary>
        /// The default resource id is not pushed through the callback, so the button keeps its XAML
        /// ResourceId until the property is set to a different value.
        /// </summary>
        public static readonly BindableProperty LayoutButtonIconProperty =
            BindableProperty.Create(propertyName: nameof(LayoutButtonIcon),
                returnType: typeof(string),
                declaringType: typeof(ChipFilter),
                defaultValue: "velreza.Images.Controls.GridViewIcon.svg", defaultBindingMode: BindingMode.OneWay,
                propertyChanged: LayoutButtonIconPropertyChanged);
        static void LayoutButtonIconPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ChipFilter)bindable;
            if (target != null)
                target.changeLayoutButton.ResourceId = (string)newValue;
        }

        public string LayoutButtonIcon
        {
            get { return (string)GetValue(LayoutButtonIconProperty); }
            set { SetValue(LayoutButtonIconProperty, value); }
        }
    }
}
