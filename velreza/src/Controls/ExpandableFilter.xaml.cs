/*
 * Builds a collapsible filter panel: a header whose text comes from HeaderText, and an expander
 * whose content is rebuilt from Options each time that property changes. OptionsPropertyChanged
 * looks at the first option's type and passes a "Content" or "Result" tag to BuildOptionsList.
 * BuildOptionsList creates one ExpandableFilterButton per option and two-way binds each to the
 * matching active-filter list on the binding context. When a button's active list changes and its
 * filter is in it, ExpandIfOn opens the collapsed expander. Tapped turns the arrow and, after the
 * expand animation, passes this control to the HeaderExpanded callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using velreza.Infrastructure;
using Galnovik.Services.Content;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpandableFilter : Frame
    {
        /// <summary>
        /// Pushed into the filterHeader label by HeaderTextPropertyChanged.
        /// </summary>
        public static BindableProperty HeaderTextProperty =
            BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(ExpandableFilter), defaultValue: string.Empty, defaultBindingMode: BindingMode.OneWay, propertyChanged: HeaderTextPropertyChanged);
        /// <summary>
        /// Callback that Tapped invokes with this control, on the main thread, once an expansion
        /// animation has finished.
        /// </summary>
        public static BindableProperty HeaderExpandedProperty =
            BindableProperty.Create(nameof(HeaderExpanded), typeof(Action<ExpandableFilter>), typeof(ExpandableFilter), defaultValue: default(Action<ExpandableFilter>), defaultBindingMode: BindingMode.OneWay, propertyChanged: HeaderExpandedPropertyChanged);
        /// <summary>
        /// Setting null clears the expander. A non-empty sequence replaces the expander's content
        /// with a freshly built option list.
        /// </summary>
        public static BindableProperty OptionsProperty =
            BindableProperty.Create(nameof(Options), typeof(IEnumerable<object>), typeof(ExpandableFilter), defaultValue: null, defaultBindingMode: BindingMode.OneWay, propertyChanged: OptionsPropertyChanged);

        public ExpandableFilter()
        {
            InitializeComponent();
        }

        public string HeaderText
        {
            get { return (string)GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }

        public Action<ExpandableFilter> HeaderExpanded
        {
            get { return (Action<ExpandableFilter>)GetValue(HeaderExpandedProperty); }
            set { SetValue(HeaderExpandedProperty, value); }
        }

        public IEnumerable<object> Options
        {
            get { return (IEnumerable<object>)GetValue(OptionsProperty); }
            set { SetValue(OptionsProperty, value); }
        }

        static void HeaderTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ExpandableFilter)bindable;

            // A null value leaves the label's existing text in place.
            if (newValue != null)
                target.filterHeader.Text = (string)newValue;
        }

        static void HeaderExpandedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ExpandableFilter)bindable;

            if (newValue != null)
                target.HeaderExpanded = (Action<ExpandableFilter>)newValue;
        }

        /// <summary>
        /// The option list is rebuilt in full on every change. Buttons built for an earlier value
        /// are not reused.
        /// </summary>
        static void OptionsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ExpandableFilter)bindable;

            if (newValue == null)
            {
                target.filterExpander.Content = null;
            }
            else
            {
                // The "as" cast yields null if the value is not a sequence of objects. Such a
                // value, an empty sequence, or a first item of neither filter type leaves the
                // current content unchanged.
                var values = newValue as IEnumerable<object>;

                if (values != null && values.Count() > 0)
                {
                    // Only the first item picks the filter kind. The items after it are assumed to
                    // be the same kind.
                    if (values.First() is ContentFilter<Galnovik.Services.Content.Content>)
                    {
                        BuildOptionsList(target, values, "Content");
                    }
                    else if (values.First() is HistoryFilter<ResultEntry>)
                    {
                        BuildOptionsList(target, values, "Result");
                    }
                }
            }
        }

        /// <summary>
        /// Lays out the buttons and sets them as the expander's content. The filterType tag picks
        /// both the bindable property that gets bound and the binding path.
        /// </summary>
        static void BuildOptionsList(ExpandableFilter target, IEnumerable<object> filters, string filterType)
        {
            var optionsList = new StackLayout() { Padding = new Thickness(7, 0), Spacing = 10 };
            // Any tag other than "Result" binds the content-filter property.
            var filterProperty = filterType == "Result" ? ExpandableFilterButton.ActiveResultFiltersProperty : ExpandableFilterButton.ActiveContentFiltersProperty;

            // Fewer than four options go in a single column. Four or more go two to a row in a
            // grid of equal star columns.
            if (filters.Count() < 4)
            {
                foreach (var f in filters)
                {
                    var newFilterButton = new ExpandableFilterButton
                    {
                        Filter = f,
                        HeightRequest = 62,
                    };
                    // The path is resolved on the binding context. With "Result" it reads
                    // ActiveResultFilterList, and TwoWay lets the button write changes back.
                    newFilterButton.SetBinding(filterProperty, $"Active{filterType}FilterList", BindingMode.TwoWay);
                    optionsList.Children.Add(newFilterButton);

                    // See if the active filters change so we can set the pull-down menu accordingly
                    newFilterButton.PropertyChanged += (sender, args) =>
                    {
                        // Only a change to the bound active-filter property can open the panel.
                        // Other property changes on the button are ignored.
                        if (args.PropertyName == filterProperty.PropertyName)
                        {
                            ExpandIfOn(target, newFilterButton);
                        }
                    };
                }
            }
            else
            {
                // Steps in pairs. For example, five options give rows at i = 0, 2 and 4, and the
                // last row holds only the fifth option.
                for (var i = 0; i < filters.Count(); i += 2)
                {
                    var row = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitionCollection
                        {
                            new ColumnDefinition { Width = GridLength.Star },   // First option
                            new ColumnDefinition { Width = GridLength.Star },   // Second option
                        },
                        ColumnSpacing = 10,
                    };

                    // The first option of each pair stays in the grid's default column 0.
                    var newFilterButton = new ExpandableFilterButton
                    {
                        Filter = filters.ElementAt(i),
                        HeightRequest = 62,
                    };
                    newFilterButton.SetBinding(filterProperty, $"Active{filterType}FilterList", BindingMode.TwoWay);
                    row.Children.Add(newFilterButton);

                    // See if the active filters change so we can set the pull-down menu accordingly
                    newFilterButton.PropertyChanged += (sender, args) =>
                    {
                        if (args.PropertyName == filterProperty.PropertyName)
                        {
                            ExpandIfOn(target, newFilterButton);
                        }
                    };

                    // Add a second filter option if there's > 1
                    if (i + 1 != filters.Count())
                    {
                        // Reached when i + 1 is still within the count. The partner option goes
                        // into column 1.
                        var newFilterButton2 = new ExpandableFilterButton
                        {
                            Filter = filters.ElementAt(i + 1),
                            HeightRequest = 62,
                        };
                        newFilterButton2.SetBinding(filterProperty, $"Active{filterType}FilterList", BindingMode.TwoWay);
                        row.Children.Add(newFilterButton2);

                        Grid.SetColumn(newFilterButton2, 1);

                        // See if the active filters change so we can set the pull-down menu accordingly
                        newFilterButton2.PropertyChanged += (sender, args) =>
                        {
                            if (args.PropertyName == filterProperty.PropertyName)
                            {
                                ExpandIfOn(target, newFilterButton2);
                            }
                        };
                    }
                    // Add a filler if there's only 1 button
                    else
                    {
                        // An invisible frame fills column 1 of a final odd row. For example, with
                        // five options the last row gets one.
                        var filler = new Frame
                        {
                            BackgroundColor = Color.Transparent,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Opacity = 0,
                        };
                        row.Children.Add(filler);
                        Grid.SetColumn(filler, 1);
                    }

                    optionsList.Children.Add(row);
                }
            }

            // Setting this replaces whatever content the expander held before.
            target.filterExpander.Content = optionsList;
        }

        /// <summary>
        /// Only opens the panel and never closes it. An expander that is already expanded is left
        /// alone.
        /// </summary>
        static void ExpandIfOn(ExpandableFilter target, ExpandableFilterButton newFilterButton)
        {
            if (!target.filterExpander.IsExpanded)
            {
                // Both lists are checked, so this works whichever filter kind the button was bound
                // for.
                if (newFilterButton.ActiveContentFiltersContains(newFilterButton.Filter)
                    || newFilterButton.ActiveResultFiltersContains(newFilterButton.Filter))
                {
                    target.filterExpander.IsExpanded = true;
                    // IsExpanded was just set true, so the arrow turns to 180 degrees over 250 ms.
                    target.filterArrow.RotateTo(target.filterExpander.IsExpanded ? 180 : 0, 250u);
                }
            }
        }

        /// <summary>
        /// Runs on a tap. The arrow angle is read from the expander's current IsExpanded value.
        /// </summary>
        void Tapped(object sender, EventArgs e)
        {
            // The arrow is at 180 while the expander is expanded and at 0 while it is collapsed.
            filterArrow.RotateTo(filterExpander.IsExpanded ? 180 : 0, 250u);

            if (filterExpander.IsExpanded)
            {
                // The callback only fires on expansion. Collapsing just turns the arrow.
                Task.Run(async () =>
                {
                    // Waits the expander's own animation length so the callback sees the fully
                    // opened layout.
                    await Task.Delay((int)filterExpander.ExpandAnimationLength);

                    // The delay runs on a thread-pool task, so the callback is sent back to the UI
                    // thread. A null HeaderExpanded is skipped.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        HeaderExpanded?.Invoke(this);
                    });
                });
            }
        }
    }
}
