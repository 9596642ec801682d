/*
 * Builds the calendar control's view tree in code: a month header with previous/next buttons, a
 * Week/Month switch, day names, an empty 6×7 date grid and a statistics row, keeping the elements
 * it creates in fields so later code can update them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galnovik.Api.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalendarControl : ContentView
    {
        // Layout elements
        private CalendarControl mainContent;
        private ResourceDictionary resources;
        private Label lblMonth;
        private SVGImage downSvg;
        private Grid subHead;
        private ColumnDefinition colOne;
        private Button btnOne;
        private Button btnTwo;
        private ContentView weekLine;
        /// <summary>
        /// Starts at full opacity while weekLine is at 0.3, so the Month underline first appears as
        /// the active one.
        /// </summary>
        private ContentView monthLine;
        private Grid grid;
        private Label monthlyDays;
        private Label monthlyDaysLbl;
        private PerformanceTrendsChange vsTrend;
        private Label vsLbl;
        private Label dailyStreak;
        private Label weeklyStreak;

        // Layout

        private static T OnIdiom<T>(T tablet, T other)
        {
            // On a phone, OnIdiom(22d, 15d) yields 15.
            return Device.Idiom == TargetIdiom.Tablet ? tablet : other;
        }

        /// <summary>
        /// Every layout field stays null until this runs.
        /// </summary>
        private void InitializeComponent()
        {
            mainContent = this;

            resources = new ResourceDictionary
            {
                { "background", Color.FromHex("#363636") },
                { "darkBackground", Color.FromHex("#2C2C2C") },
                { "primaryText", Color.FromHex("#FEFEFE") },
                { "secundaryText", Color.FromHex("#80FEFEFE") },
                {
                    "selectedBackground",
                    new Style(typeof(ContentView))
                    {
                        Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#45AF32") } }
                    }
                },
                {
                    "unselectedBackground",
                    new Style(typeof(ContentView))
                    {
                        Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#33542D") } }
                    }
                }
            };
            Resources = resources;

            var frame = new Frame
            {
                BackgroundColor = (Color)resources["background"],
                Padding = new Thickness(0),
                CornerRadius = 5
            };

            var stack = new StackLayout
            {
                Margin = new Thickness(0),
                BackgroundColor = Color.Transparent
            };
            stack.Resources.Add(new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = resources["primaryText"] },
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Label.FontSizeProperty, Value = OnIdiom(22d, 15d) }
                }
            });
            stack.Resources.Add(new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.TextColorProperty, Value = resources["primaryText"] },
                    new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Button.TextTransformProperty, Value = TextTransform.None },
                    new Setter { Property = Button.FontSizeProperty, Value = OnIdiom(22d, 15d) },
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#2C2C2C") }
                }
            });

            // Header with month name and navigation arrows
            var headerGrid = new Grid { HeightRequest = OnIdiom(60d, 45d) };
            CompressedLayout.SetIsHeadless(headerGrid, true);
            headerGrid.RowDefinitions.Add(new RowDefinition());
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });

            lblMonth = new Label
            {
                Margin = OnIdiom(new Thickness(35, 15, 0, 0), new Thickness(15, 15, 0, 0)),
                FontSize = OnIdiom(24d, 16d),
                FontAttributes = FontAttributes.Bold,
                Text = "Month"
            };
            headerGrid.Children.Add(lblMonth);

            var previousButton = new Button
            {
                Margin = new Thickness(0, 10, 0, 0),
                BackgroundColor = Color.Transparent
            };
            Grid.SetColumn(previousButton, 1);
            previousButton.Clicked += Button_Clicked;
            headerGrid.Children.Add(previousButton);

            var upArrow = new SVGImage
            {
                Margin = new Thickness(15),
                InputTransparent = true
            };
            Grid.SetColumn(upArrow, 1);
            upArrow.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.Profile.WhiteUpArrow.svg");
            headerGrid.Children.Add(upArrow);

            var nextButton = new Button
            {
                Margin = new Thickness(0, 10, 0, 0),
                BackgroundColor = Color.Transparent
            };
            Grid.SetColumn(nextButton, 2);
            nextButton.Clicked += Button_Clicked_1;
            headerGrid.Children.Add(nextButton);

            downSvg = new SVGImage
            {
                Margin = new Thickness(15),
                InputTransparent = true
            };
            Grid.SetColumn(downSvg, 2);
            downSvg.SetValue(SVGImage.ResourceIdProperty, "velreza.Images.Profile.GrayDownArrow.svg");
            headerGrid.Children.Add(downSvg);

            stack.Children.Add(headerGrid);

            // Week / month switch
            subHead = new Grid
            {
                BackgroundColor = Color.FromHex("#2C2C2C"),
                Padding = new Thickness(0),
                HeightRequest = OnIdiom(60d, 45d),
                ColumnSpacing = 0,
                RowSpacing = 0
            };
            CompressedLayout.SetIsHeadless(subHead, true);
            subHead.RowDefinitions.Add(new RowDefinition { Height = OnIdiom(new GridLength(58), new GridLength(43)) });
            subHead.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2) });
            colOne = new ColumnDefinition { Width = GridLength.Star };
            subHead.ColumnDefinitions.Add(colOne);
            subHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            btnOne = new Button
            {
                Text = "Week",
                FontSize = OnIdiom(24d, 16d)
            };
            btnOne.Clicked += btnOne_Clicked;
            subHead.Children.Add(btnOne);

            btnTwo = new Button
            {
                Text = "Month",
                FontSize = OnIdiom(24d, 16d)
            };
            Grid.SetColumn(btnTwo, 1);
            btnTwo.Clicked += btnTwo_Clicked;
            subHead.Children.Add(btnTwo);

            weekLine = new ContentView
            {
                BackgroundColor = (Color)Application.Current.Resources["PrimaryMain"],
                Opacity = 0.3,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetRow(weekLine, 1);
            subHead.Children.Add(weekLine);

            monthLine = new ContentView
            {
                BackgroundColor = (Color)Application.Current.Resources["PrimaryMain"],
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(monthLine, 1);
            Grid.SetRow(monthLine, 1);
            subHead.Children.Add(monthLine);

            stack.Children.Add(subHead);

            // Day names
            var dayNames = new Grid
            {
                Margin = OnIdiom(new Thickness(20, 25, 20, 15), new Thickness(10, 10, 10, 0))
            };
            CompressedLayout.SetIsHeadless(dayNames, true);
            dayNames.RowDefinitions.Add(new RowDefinition());
            for (int i = 0; i < 7; i++)
            {
                dayNames.ColumnDefinitions.Add(new ColumnDefinition());
            }
            dayNames.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = OnIdiom(new GridLength(0.5, GridUnitType.Star), GridLength.Star)
            });

            string[] shortDays = { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };
            for (int i = 0; i < shortDays.Length; i++)
            {
                var dayLabel = new Label
                {
                    Text = shortDays[i],
                    HorizontalTextAlignment = TextAlignment.Center
                };
                Grid.SetColumn(dayLabel, i);
                dayNames.Children.Add(dayLabel);
            }

            stack.Children.Add(dayNames);

            // Calendar dates
            grid = new Grid
            {
                Margin = new Thickness(10, 10, 10, 0),
                RowSpacing = OnIdiom(10d, 0d)
            };
            CompressedLayout.SetIsHeadless(grid, true);
            for (int i = 0; i < 6; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = OnIdiom(new GridLength(60), new GridLength(46)) });
            }
            for (int i = 0; i < 7; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = OnIdiom(new GridLength(0.5, GridUnitType.Star), new GridLength(0.9, GridUnitType.Star))
            });

            stack.Children.Add(grid);

            // Statistics
            var statsGrid = new Grid();
            CompressedLayout.SetIsHeadless(statsGrid, false);
            statsGrid.RowDefinitions.Add(new RowDefinition());
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition());

            var monthlyStack = new StackLayout
            {
                Margin = OnIdiom(new Thickness(30, 20, 30, 20), new Thickness(15, 10, 0, 20))
            };

            monthlyDays = new Label
            {
                Text = "0",
                FontSize = OnIdiom(36d, 24d),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("#43B02A")
            };
            monthlyStack.Children.Add(monthlyDays);

            monthlyDaysLbl = new Label
            {
                Text = "MONTHLY ACTIVE DAYS",
                FontSize = OnIdiom(20d, 14d)
            };
            monthlyStack.Children.Add(monthlyDaysLbl);

            var trendStack = new StackLayout
            {
                Orientation = OnIdiom(StackOrientation.Horizontal, StackOrientation.Vertical)
            };

            vsTrend = new PerformanceTrendsChange
            {
                HeightRequest = 10
            };
            trendStack.Children.Add(vsTrend);

            vsLbl = new Label
            {
                Text = " vs. Last Month",
                FontSize = OnIdiom(14d, 10d)
            };
            trendStack.Children.Add(vsLbl);

            monthlyStack.Children.Add(trendStack);
            statsGrid.Children.Add(monthlyStack);

            var streakFrame = new Frame
            {
                BackgroundColor = Color.FromHex("#2C2C2C"),
                CornerRadius = 18,
                HeightRequest = 82,
                Margin = new Thickness(0, 0, 15, 20)
            };
            Grid.SetColumn(streakFrame, 1);
            Grid.SetColumnSpan(streakFrame, 2);
            statsGrid.Children.Add(streakFrame);

            var dailyStack = new StackLayout
            {
                Padding = OnIdiom(new Thickness(30, 20, 30, 20), new Thickness(15, 10, 20, 20))
            };
            Grid.SetColumn(dailyStack, 1);

            dailyStreak = new Label
            {
                Text = "0",
                FontSize = OnIdiom(36d, 24d),
                TextColor = Color.FromHex("#43B02A")
            };
            dailyStack.Children.Add(dailyStreak);

            dailyStack.Children.Add(new Label
            {
                Text = "CURRENT DAILY STREAK",
                FontSize = OnIdiom(20d, 14d)
            });

            statsGrid.Children.Add(dailyStack);

            var weeklyStack = new StackLayout
            {
                Padding = OnIdiom(new Thickness(10, 20, 30, 20), new Thickness(0, 10, 20, 20))
            };
            Grid.SetColumn(weeklyStack, 2);

            weeklyStreak = new Label
            {
                Text = "0",
                FontSize = OnIdiom(36d, 24d),
                TextColor = Color.FromHex("#BFAD83")
            };
            weeklyStack.Children.Add(weeklyStreak);

            weeklyStack.Children.Add(new Label
            {
                Text = "CURRENT WEEKLY STREAK",
                FontSize = OnIdiom(20d, 14d)
            });

            statsGrid.Children.Add(weeklyStack);

            stack.Children.Add(statsGrid);

            frame.Content = stack;
            Content = frame;
        }
    }
}
