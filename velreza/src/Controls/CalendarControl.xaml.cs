/*
 * Draws a month or week calendar into a grid and marks a set of dates with circles, a row tick and
 * a dot for today. It then fills streak and active-day counters from the same set. The set is
 * replaced through the Dates property, whose change handler rebuilds the dictionary and redraws in
 * the current mode. The tab handlers switch between month and week mode, and the arrow handlers
 * step the shown period. Every path ends in LoadCalendar, which reads currentMonth, currentWeek
 * and dates and always rebuilds the grid from scratch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Galnovik;
using velreza.ViewModels;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Shapes;
using Color = Xamarin.Forms.Color;
using FontAttributes = Xamarin.Forms.FontAttributes;

namespace velreza.Controls
{
    public partial class CalendarControl : ContentView
    {
        /// <summary>
        /// First day of the shown month. In week view it is kept as the month that contains the
        /// shown week's Saturday.
        /// </summary>
        private DateTime currentMonth;
        /// <summary>
        /// Sunday that starts the shown week. Example: if today is a Thursday (DayOfWeek 4), this
        /// is today minus 4 days.
        /// </summary>
        private DateTime currentWeek;
        private bool isWeekView;

        /// <summary>
        /// Used as a set of marked days. Lookups compare the whole DateTime, so only midnight
        /// values match the midnight cell dates.
        /// </summary>
        private Dictionary<DateTime, DateTime> dates;

        private int circleSize;
        private int circleStrokeThickness;
        private Thickness circleMargin;
        private Calendar calendar;

        public CalendarControl()
        {
            currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            currentWeek = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
            dates = new Dictionary<DateTime, DateTime>();

            circleSize = Device.Idiom == TargetIdiom.Tablet ? 48 : 33;
            circleStrokeThickness = Device.Idiom == TargetIdiom.Tablet ? 4 : 3;
            circleMargin = Device.Idiom == TargetIdiom.Tablet ? new Thickness(2, 0, 0, 0) : new Thickness(1, 2, 0, 0);

            // getWeek numbers weeks with this calendar.
            calendar = CultureInfo.InvariantCulture.Calendar;

            // InitializeComponent must run first because LoadCalendar uses the named elements it
            // creates, such as grid and lblMonth.
            InitializeComponent();
            LoadCalendar();
        }

        public List<DateTime> Dates
        {
            set { SetValue(DatesProperty, value); }
        }

        private T onIdiom<T>(T def, T tablet)
        {
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                return tablet;
            }
            else
            {
                return def;
            }
        }
        /// <summary>
        /// Runs with the bindable and the new list. Duplicates are removed first because
        /// ToDictionary throws on a repeated key. The calendar is then redrawn in whichever mode is
        /// active.
        /// </summary>
        private static void DatesChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is CalendarControl para)
            {
                para.dates = ((List<DateTime>)newValue).Distinct().ToDictionary(f => f, f => f);
                para.LoadCalendar(para.isWeekView);
            }
        }

        private int getWeek(DateTime date)
        {
            // Week 1 is the week that holds 1 January, and weeks begin on Sunday.
            return calendar.GetWeekOfYear(date, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
        }

        private void LoadCalendar(bool weekview = false)
        {
            // A week that starts in the month before currentMonth gets a spanning title such as
            // "MMM - MMM yyyy". The first year is shown only when the two years differ.
            if (weekview && currentWeek.Month != currentMonth.Month)
            {
                lblMonth.Text =  $"{currentWeek.ToString($"{(currentWeek.Year == currentMonth.Year ? "MMM" : "MMM yyyy")} - ")}{currentMonth.ToString("MMM yyyy")}";
            }
            else
            {
                lblMonth.Text = currentMonth.ToString("MMMM yyyy");
            }
            bool active = false;

            // Clearing first stops circles and ticks from the previous period from staying on the
            // grid.
            grid.Children.Clear();

            DateTime dateIterator = new DateTime(currentMonth.Year, currentMonth.Month, 1);
            // Counts marked dates in the first row that fall outside currentMonth. In week view
            // these are the days of the earlier month, and calcMonthlyDays adds them to the weekly
            // count.
            int ofw = 0;

            if (weekview)
            {
                dateIterator = currentWeek;
            }

            for (int rows = 0; rows < 6; rows++)
            {
                for (int columns = 0; columns < 7; columns++)
                {
                    // At the first cell the iterator moves back to the Sunday on or before its
                    // start. Example: a month starting on Wednesday (DayOfWeek 3) begins drawing 3
                    // days earlier. In week view currentWeek is already a Sunday, so nothing
                    // moves.
                    if (rows == 0 && columns == 0)
                    {
                        dateIterator = dateIterator.AddDays(-(int)dateIterator.DayOfWeek);
                    }

                    Label cell = new Label
                    {
                        Text = dateIterator.Day.ToString(),
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Padding = new Thickness(0, 0, 0, 0),
                        Margin = Device.Idiom == TargetIdiom.Tablet ? new Thickness(0, Device.RuntimePlatform == Device.iOS ? -8 : -12, 0, 0) : new Thickness(0, -8, 0, 0),
                        GestureRecognizers = {
                            new TapGestureRecognizer()
                            {
                                // DateTime is a value type, so each cell stores its own date, not
                                // the later value of the iterator.
                                CommandParameter = dateIterator
                            }
                        }
                    };

                    if (!weekview && dateIterator.Month != currentMonth.Month)
                    {
                        cell.TextColor = Color.Gray;
                    }

                    // In month view, marked days from the neighbouring months get a gray circle.
                    // In week view this branch only flags the row, and the next block draws the
                    // green circle.
                    if (dateIterator.Month != currentMonth.Month && dates.ContainsKey(dateIterator))
                    {
                        if (rows == 0)
                            ofw++;

                        if (weekview)
                        {
                            active = true;
                        }
                        else
                        {
                            grid.Children.Add(new StackLayout
                            {
                                Children =
                                {
                                    new Xamarin.Forms.Shapes.Ellipse {
                                        Fill = Color.FromHex("#4D726C6C"),
                                        Stroke = Color.FromHex("#726C6C"),
                                        StrokeThickness = circleStrokeThickness,
                                        WidthRequest = circleSize,
                                        HeightRequest = circleSize,
                                        HorizontalOptions = LayoutOptions.Center,
                                        Margin = circleMargin
                                    }
                                }

                            }, columns, weekview ? 0 : rows);

                        }

                        active = true;
                    }

                    // Week view treats every day of the week as current, so it draws green circles
                    // across a month boundary.
                    if ((weekview || dateIterator.Month == currentMonth.Month) && dates.ContainsKey(dateIterator))
                    {

                        grid.Children.Add(new StackLayout
                        {
                            Children =
                            {
                                new Xamarin.Forms.Shapes.Ellipse {
                                    Fill = Color.FromHex("#3343B02A"),
                                    Stroke = Color.FromHex("#43B02A"),
                                    StrokeThickness = circleStrokeThickness,
                                    WidthRequest = circleSize,
                                    HeightRequest = circleSize,
                                    HorizontalOptions = LayoutOptions.Center,
                                    Margin = circleMargin
                                }
                            }

                        }, columns, weekview ? 0 : rows);

                        active = true;
                    }

                    if (dateIterator == DateTime.Today)
                    {
                        var todayElem = new Label
                        {
                            Text = ".",
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.End,
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 24
                        };

                        grid.Children.Add(todayElem, columns, weekview ? 0 : rows);
                    }

                    grid.Children.Add(cell, columns, weekview ? 0 : rows);

                    // Week view draws only Sunday to Saturday in row 0. The outer loop breaks
                    // after that row too.
                    if (weekview && dateIterator.DayOfWeek == DayOfWeek.Saturday)
                    {
                        break;
                    }

                    dateIterator = dateIterator.AddDays(1);
                }

                // Column 7 is the eighth column, after the seven day columns. It gets a tick for
                // any row with at least one marked day, and active is reset for the next row.
                if (active)
                {
                    grid.Children.Add(new SVGImage() { Margin = Device.Idiom == TargetIdiom.Tablet ? new Thickness(10, Device.RuntimePlatform == Device.iOS ? -8 : -12, 10, 0) : new Thickness(5, -8, 5, 0), ResourceId = "velreza.Images.Profile.YellowTik.svg" }, 7, weekview ? 0 : rows);
                    active = false;
                }

                if (weekview)
                    break;
            }



            // The daily streak counts today if it is marked, plus the run of marked days just
            // before it. Example: yesterday and the day before are marked and today is not, so the
            // streak is 2.
            var todayvalue = 0;
            if (dates.ContainsKey(DateTime.Today))
                todayvalue++;

            for (int i = -1; dates.ContainsKey(DateTime.Today.AddDays(i)); i--)
            {
                todayvalue++;
            }

            dailyStreak.Text = todayvalue.ToString();

            var thisweekvalue = 0;

            // The set is keyed by the Sunday that starts each week, using the same Sunday-first
            // rule as getWeek. The key carries the year.
            var divisions = dates.Select(f => f.Key.Date.AddDays(-(int)f.Key.DayOfWeek)).Distinct().ToDictionary(f => f, f => f);

            if (divisions.ContainsKey(DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek)))
                thisweekvalue++;

            var checknext = DateTime.Today;

            // This steps back seven days at a time while the week of the earlier date is in
            // the set. It stops at the first week with no training.
            for (int i = -1; divisions.ContainsKey(checknext.AddDays(-7 - (int)checknext.DayOfWeek)); i--)
            {
                thisweekvalue++;
                checknext = checknext.AddDays(-7);
            }

            weeklyStreak.Text = thisweekvalue.ToString();

            // After the loops, dateIterator is the week's Saturday in week view. In month view it
            // is the day after the 42nd cell, and calcMonthlyDays does not use it in that mode.
            calcMonthlyDays(weekview, dateIterator, ofw);
        }

        private void calcMonthlyDays(bool weekview, DateTime month, int ofw)
        {

            // In week view this is the week number of the shown Saturday.
            var currentweek = weekview ? getWeek(month) : 0;

            int thisMonth;
            // Counts marked days in currentMonth. In week view it keeps only those with the same
            // week number. Days of the week that fall in the earlier month are then added through
            // ofw.
            thisMonth = dates.Where(f => f.Key.Month == currentMonth.Month && f.Key.Year == currentMonth.Year && (weekview ? getWeek(f.Key) == currentweek : true)).Count();

            if (weekview)
                thisMonth += ofw;

            monthlyDays.Text = thisMonth.ToString();

            // In week view, Saturday minus 13 days is the Sunday of the previous week. Days are
            // counted in that Sunday's month with that Sunday's week number. Otherwise the whole
            // previous calendar month is counted.
            var prevmonth = weekview ? month.AddDays(-13) : currentMonth.AddMonths(-1);

            var lastMonth = dates.Where(f => f.Key.Month == prevmonth.Month && f.Key.Year == prevmonth.Year && (weekview ? getWeek(f.Key) == getWeek(prevmonth) : true)).Count();

            // The text shows the size of the change, and Change carries its sign.
            vsTrend.Text = Math.Abs(thisMonth - lastMonth).ToString();
            vsTrend.Change = thisMonth - lastMonth;
        }

        /// <summary>
        /// Steps back one week or one month. In week view currentMonth moves back when the new
        /// Saturday leaves it, which keeps currentMonth as the month of the Saturday.
        /// </summary>
        void Button_Clicked(System.Object sender, System.EventArgs e)
        {

            if (isWeekView)
            {
                currentWeek = currentWeek.AddDays(-7);

                if (currentWeek.AddDays(6).Month != currentMonth.Month)
                    currentMonth = currentMonth.AddMonths(-1);
            }
            else
            {
                currentMonth = currentMonth.AddMonths(-1);
            }


            // Any period other than the current one gets the white down arrow, shown while forward
            // steps are still possible.
            if ((isWeekView && !(currentMonth.Year == DateTime.Today.Year && getWeek(currentWeek) == getWeek(DateTime.Today))) ||
                (!isWeekView && !(currentMonth.Month == DateTime.Today.Month && currentMonth.Year == DateTime.Today.Year)))
                {
                downSvg.ResourceId = "velreza.Images.Profile.WhiteDownArrow.svg";
            }

            LoadCalendar(isWeekView);
        }

        void Button_Clicked_1(System.Object sender, System.EventArgs e)
        {
            // Forward steps stop at the current week or month, so the view never moves past
            // today's period.
            if ((isWeekView && currentMonth.Year == DateTime.Today.Year && getWeek(currentWeek) == getWeek(DateTime.Today)) ||
               (!isWeekView && currentMonth.Month == DateTime.Today.Month && currentMonth.Year == DateTime.Today.Year))
            {
                return;
            }

            if (isWeekView)
            {
                currentWeek = currentWeek.AddDays(7);

                if (currentWeek.AddDays(6).Month != currentMonth.Month)
                    currentMonth = currentMonth.AddMonths(1);
            }
            else
            {
                currentMonth = currentMonth.AddMonths(1);
            }

            // On reaching the current period, the arrow switches to gray.
            if ((isWeekView && currentMonth.Year == DateTime.Today.Year && getWeek(currentWeek) == getWeek(DateTime.Today)) ||
                (!isWeekView && currentMonth.Month == DateTime.Today.Month && currentMonth.Year == DateTime.Today.Year))
            {
                downSvg.ResourceId = "velreza.Images.Profile.GrayDownArrow.svg";
            }
            LoadCalendar(isWeekView);

        }

        void btnOne_Clicked(System.Object sender, System.EventArgs e)
        {
            // Select is lazy, so Count forces the height assignments to run. Row 0 keeps its
            // height and the other rows collapse.
            grid.RowDefinitions.Skip(1).Select(f => f.Height = 0).Count();
            grid.RowSpacing = 0;


            monthlyDaysLbl.Text = "WEEKLY ACTIVE DAYS";
            vsLbl.Text = " vs. Last Week";

            // currentMonth becomes the month of the week's Saturday, the same rule the arrow
            // handlers keep. Example: a week from 29 to 4 takes the later month.
            currentMonth = new DateTime(currentWeek.Year, currentWeek.Month, 1);
            if (currentWeek.AddDays(6).Month != currentMonth.Month)
                currentMonth = currentMonth.AddMonths(1);

            weekLine.Opacity = 1;
            monthLine.Opacity = 0.3;
            LoadCalendar(isWeekView = true);
        }

        void btnTwo_Clicked(System.Object sender, System.EventArgs e)
        {
            // Count again forces the lazy Select, so every row returns to 46, or 60 on tablets.
            // currentMonth stays where week view left it.
            grid.RowDefinitions.Select(f => f.Height = onIdiom(46, 60)).Count();
            grid.RowSpacing = onIdiom(0, 10);
            monthlyDaysLbl.Text = "MONTHLY ACTIVE DAYS";
            vsLbl.Text = " vs. Last Month";
            monthLine.Opacity = 1;
            weekLine.Opacity = 0.3;
            LoadCalendar(isWeekView = false);
        }
    }
}
