/*
 * A framed expander whose content is a set of sort buttons, one per sort filter in Options.
 * Whenever Options is assigned, the callback rebuilds the expander content from scratch. Fewer
 * than four filters give one full-width button per row, and four or more are laid out two per grid
 * row. Every button binds its ActiveSortFilter two-way to an ActiveSortFilter path on its binding
 * context, so the selected filter lives in that context rather than in this control. Tapped turns
 * the header arrow to match whether the expander is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static velreza.Infrastructure.SortingService;
using Galnovik.Services.Content;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SortExpandableFilter : Frame
    {
        public static BindableProperty OptionsProperty = BindableProperty.Create(
            nameof(Options),
            typeof(IList<SortFilter<Content>>),
            typeof(SortExpandableFilter),
            propertyChanged: OptionsPropertyChanged);

        public SortExpandableFilter()
        {
            InitializeComponent();
        }

        public IList<SortFilter<Content>> Options
        {
            get => (IList<SortFilter<Content>>)GetValue(OptionsProperty);
            set => SetValue(OptionsProperty, value);
        }

        private static void OptionsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (SortExpandableFilter)bindable;

            if (control != null)
            {
                // A null Options value is treated as an empty list, which produces an empty
                // StackLayout as the expander content.
                var options = (IList<SortFilter<Content>>)newValue ?? new List<SortFilter<Content>>();

                var filterContent = new StackLayout
                {
                    Padding = new Thickness(7, 0),
                    Spacing = 10
                };

                // With three or fewer options, each button gets its own row; for example, Count 3
                // gives three stacked buttons, while Count 4 switches to two rows of two.
                if (options.Count < 4)
                {
                    foreach (var filter in options)
                    {
                        var button = new ExpandableSortButton
                        {
                            Filter = filter,
                            HeightRequest = 62
                        };

                        // The binding has no explicit source, so "ActiveSortFilter" resolves
                        // against the BindingContext the button inherits once it is in the tree;
                        // TwoWay lets a button write the chosen filter back to that context.
                        button.SetBinding(ExpandableSortButton.ActiveSortFilterProperty, "ActiveSortFilter", BindingMode.TwoWay);

                        filterContent.Children.Add(button);
                    }
                }
                else
                {
                    // The index steps by two, so row n holds options[2n] in column 0 and
                    // options[2n+1] in column 1; with five options the rows are (0,1), (2,3) and
                    // (4, filler).
                    for (var i = 0; i < options.Count; i += 2)
                    {
                        var grid = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitionCollection
                            {
                                new ColumnDefinition {Width = GridLength.Star},
                                new ColumnDefinition {Width = GridLength.Star}
                            },
                            ColumnSpacing = 10
                        };

                        var leftButton = new ExpandableSortButton
                        {
                            Filter = options[i],
                            HeightRequest = 62
                        };

                        leftButton.SetBinding(ExpandableSortButton.ActiveSortFilterProperty, "ActiveSortFilter", BindingMode.TwoWay);

                        grid.Children.Add(leftButton);

                        // Only the final row of an odd count lacks a partner; for example, i = 4
                        // with Count 5 takes the else branch.
                        if (i + 1 != options.Count)
                        {
                            var rightButton = new ExpandableSortButton
                            {
                                Filter = options[i + 1],
                                HeightRequest = 62
                            };

                            rightButton.SetBinding(ExpandableSortButton.ActiveSortFilterProperty, "ActiveSortFilter", BindingMode.TwoWay);

                            grid.Children.Add(rightButton);
                            Grid.SetColumn(rightButton, 1);
                        }
                        else
                        {
                            // An invisible, transparent frame occupies column 1 beside the lone
                            // last button.
                            var fill = new Frame
                            {
                                BackgroundColor = Color.Transparent,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Opacity = 0
                            };

                            grid.Children.Add(fill);
                            Grid.SetColumn(fill, 1);
                        }

                        filterContent.Children.Add(grid);
                    }
                }

                // Replacing Content drops the previously generated buttons, so every Options
                // change fully rebuilds the list instead of patching it.
                control.filterExpander.Content = filterContent;
            }
        }

        void Tapped(System.Object sender, System.EventArgs e)
        {
            // The arrow rotates to 180 degrees while the expander reports expanded and back to 0
            // otherwise, over 250 ms; the returned animation task is not awaited.
            filterArrow.RotateTo(filterExpander.IsExpanded ? 180 : 0, 250);
            if (filterExpander.IsExpanded)
            {
                Task.Run(async () =>
                {
                    await Task.Delay((int) filterExpander.ExpandAnimationLength);
                });
            }
        }
    }
}
