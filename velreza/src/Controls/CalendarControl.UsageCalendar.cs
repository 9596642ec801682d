using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galnovik.Api.Models;
using velreza.ViewModels.Utilities;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalendarControl : ContentView
    {
        // Declarations
        private DateTime _dateOne;
        private DateTime _dateTwo;
        private DateTime _currentDate;
        private ProfileViewModel _viewModel;

        // Events

        /// Tapping opens up the calendar
        private void Open_Tapped(object sender, EventArgs e)
        {
            // The same column-count test decides which view tapping opens.
            if (subHead.ColumnDefinitions.Count == 10) openDaliyMonthly();
            else openDailylWeek();
        }

        // Methods

        /// <summary>
        /// LoadCalendarControl This loads the calendar for startup
        /// </summary>
        public async void LoadCalendarControl()
        {
            // The current date is stored before the first load, because FormData reads its month
            // from it.
            _currentDate = DateTime.Now;
            DailyWeekCalendar();
            await FormData(_currentDate);
        }

        /// <summary>
        /// DailyWeekCalendar sets column for the week load one date
        /// </summary>
        public void DailyWeekCalendar()
        {
            _dateOne = DateTime.Now;

            List<Label> labels = LabelList();

            id = Enq.GetId(_dateOne.Day);
            lblMonth.Text = ($"{_dateOne.ToString("MMMM")} {_dateOne.Day}");

            DayOfWeek todaysDay = DateTime.Today.DayOfWeek;

            colFour.Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*");

            for (int i = 0; i <= 6; i++)
            {
                subHead.ColumnDefinitions.Add(colOne);
                // The day labels start from today and run seven days forward.
                labels[i].Text = ($"{Enq.GetDay(_dateOne.AddDays(i).DayOfWeek)}");
                if ((DayOfWeek)Enum.Parse(typeof(DayOfWeek), labels[i].Text) == todaysDay)
                {
                    labels[i].TextColor = Color.White;
                };
            }
        }

        ///<summary>
        /// WeeklyMonthCalendar sets column for the Month load dates seven days all month
        ///</summary>
        public void WeeklyMonthCalendar()
        {
            int daysInMonth;
            int count = 0;

            _dateOne = DateTime.Now;

            // This is the number of days from today to the end of the month. For example, in a
            // 30-day month on the 12th it is 18, so lastDate is the weekday of the month's last
            // day.
            TimeSpan startDay = TimeSpan.FromDays(DateTime.DaysInMonth(_dateOne.Year, _dateOne.Month) - DateTime.Now.Day);
            DayOfWeek lastDate = (DateTime.Now + startDay).DayOfWeek;

            daysInMonth = DateTime.DaysInMonth(_dateOne.Year, _dateOne.Month);
            DayOfWeek startDate = Enq.GetSystemDay(_dateOne.Day);

            SetRowDef(daysInMonth, startDate);

            PopulateDate(daysInMonth, startDate, lastDate, count);
        }

        /// <summary>
        /// PopulateDate add labels for month to calendar
        /// </summary>
        public void PopulateDate(int daysInMonth, DayOfWeek startDate, DayOfWeek lastDate, int count)
        {
            int columnTrack = 0;
            int rowTrack = 0;
            bool skip = false;

            for (int i = 0; i < daysInMonth; i++)
            {
                Label Day = new Label
                {
                    FontSize = 15.5,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Text = $"{i + 1}",
                    StyleId = "testId"
                };

                // In months other than February, the 29th is dimmed and made untappable when the
                // start day is Monday.
                if (Day.Text == "29" && startDate == DayOfWeek.Monday && DateTime.Now.Month != 2)
                {
                    Day.TextColor = (Color)Application.Current.Resources["secundaryText"];
                    Day.InputTransparent = true;
                }

                RowDefinition row = new RowDefinition
                {
                    Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("4.5"),
                };

                // The first day takes the month's starting weekday for its column; each later day
                // takes the next column, back to the first after the seventh.
                if (skip == false)
                {
                    columnTrack = Enq.ColumnChange(startDate);
                    skip = true;
                }
                else columnTrack = (columnTrack + 1) % 7;

                grid.RowDefinitions.Add(row);
                grid.Children.Add(Day, columnTrack, rowTrack);
                // The row advances after a day in the last column, so the next day starts a new
                // week.
                if (columnTrack == 6) rowTrack += 1;
            }

        }

        /// <summary>
        /// SetRowDef adds the row definitions for the weeks of the month
        /// </summary>
        public void SetRowDef(int daysInMonth, DayOfWeek startDate)
        {

            int match = 0;

            // When the month starts on a Monday, match stays 0 and i never equals -1, so the loop
            // adds no rows. Otherwise rows are added at i = 6, 13, 20 and 27.
            if (startDate != DayOfWeek.Monday) match = 7;
            for (int i = 0; i < daysInMonth; i++)
            {
                if (i == (match - 1))
                {
                    RowDefinition row = new RowDefinition
                    {
                        Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("4.5"),
                    };
                    grid.RowDefinitions.Add(row);
                    match += 7;
                }
            }

            // A 31-day month that does not start on a Monday gets one more row for its overflow
            // days.
            if(daysInMonth == 31 && startDate != DayOfWeek.Monday)
            {
                RowDefinition row = new RowDefinition
                {
                    Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("4.5"),
                };
                grid.RowDefinitions.Add(row);
            }

            // && binds before ||, so a Sunday start adds this row for any month length, while
            // Saturday adds it only for 30-day months.
            if(daysInMonth == 30 && 
                startDate == DayOfWeek.Saturday ||
                startDate == DayOfWeek.Sunday)
            {
                RowDefinition row = new RowDefinition
                {
                    Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("4.5"),
                };
                grid.RowDefinitions.Add(row);
            }
                
        }

        /// <summary>
        /// openDailylWeek This method changes the view for the dates in the row to a one week view
        /// </summary>
        public void openDailylWeek()
        {
            _dateOne = DateTime.Now;
            _dateTwo = new DateTime();

            grid.Children.Clear();

            // If the arrow is already turned, tapping only turns it back and returns without
            // reloading the week.
            if (downSvg.Rotation != 0)
            {
                downSvg.RotateTo(0);
                return;
            }

            DailyWeekCalendar();
            downSvg.RotateTo(180);
            _currentDate = DateTime.Now;

            FormData(_currentDate);
        }

        /// <summary>
        /// openDailyMonthly this method changes the view when tapped on to view the month 
        /// calendar and then sets the back arrow to zero
        /// </summary>
        ///
        public void openDaliyMonthly()
        {

            var currentDate = DateTime.Now;

            _dateTwo = new DateTime();
            _dateOne = DateTime.DaysInMonth(currentDate.Year, currentDate.Month).GetDateStart();

            subHead.ColumnDefinitions.Clear();
            grid.Children.Clear();
            grid.RowDefinitions.Clear();

            WeeklyMonthCalendar();

            // The month grid is rebuilt before this check, so a second tap redraws the grid but
            // skips the data reload.
            if (downSvg.Rotation != 0)
            {
                downSvg.RotateTo(0);
                return;
            }

            downSvg.RotateTo(180);
            _currentDate = DateTime.Now;

            FormData(_currentDate);
        }

        /// <summary>
        /// GetMonthlyUsage Used to get the Usage for the users month
        /// 
        /// <param name="usages">List of many usages for users month</param> 
        /// <returns>float of users regular monthly usage</returns>
        /// </summary>
        public float GetMonthlyUsage(List<Usage> usages)
        {
            if (usages.Count > 0)
            {
                // Sums the seconds of each day that has usage this month, averages over those days
                // only, then divides by 86400 to get a fraction of a day. For example, days of
                // 3600 and 7200 seconds average 5400, which gives 0.0625.
                return (from x in usages
                        where x.DateOfUsage.Month == DateTime.Now.Month &&
                        x.DateOfUsage.Year == DateTime.Now.Year
                        group x by x.DateOfUsage.Date into usage
                        select usage.Sum(x => x.Seconds)).Average() / 86400;
            }
            else return 0;

        }

        /// <summary>
        /// GetMonthlyPreviousUsage Used to get the previous months of usage
        /// 
        /// <param name="usages">List of many usages for users month</param> 
        /// <returns>float of users previous monthly usage</returns>
        /// </summary>
        public float GetMonthlyPreviousUsage(List<Usage> usages)
        {
            if (usages.Count > 0)
            {
                // Same per-day average as the current month, filtered on last month's month and
                // year, so January correctly looks back to December of the previous year.
                return (from x in usages
                        where x.DateOfUsage.Month == DateTime.Now.AddMonths(-1).Month &&
                        x.DateOfUsage.Year == DateTime.Now.AddMonths(-1).Year
                        group x by x.DateOfUsage.Date into usage
                        select usage.Sum(x => x.Seconds)).Average() / 86400;
            }
            else return 0;

        }

        /// <summary>
        /// GetStreaks loads the daily and weekly streaks
        /// </summary>
        /// 
        public async void GetStreaks()
        {
            int combinedStreak = 0;

            // One variable is reused for both results; each awaited streak is written before the
            // next request starts.
            combinedStreak = await _viewModel.DailyStreak();
            dailyStreak.Text = combinedStreak.ToString();

            combinedStreak = await _viewModel.WeeklyStreak();
            weeklyStreak.Text = combinedStreak.ToString();
        }

        /// <summary>
        /// FormData loads the monthly usage and its trend against the previous month
        /// </summary>
        /// <param name="currentDate"> The current date </param>
        public async Task FormData(DateTime currentDate)
        {
            var firstOfMonthDate = currentDate.GetFirstOfMonth();

            // This is not awaited, so the streak labels fill in alongside the usage requests.
            GetStreaks();

            // Usage is requested for the first of the month, whatever day was passed in.
            var usages = await _viewModel.GetUsage(firstOfMonthDate);

            lblMonth.Text = firstOfMonthDate.ToString("MMMM");
            var monthlyDaysTotal = GetMonthlyUsage(usages);
            monthlyDays.Text = monthlyDaysTotal.ToString();

            // Last month is fetched separately so the trend compares whole calendar months.
            var lastMonthUsages = await _viewModel.GetUsage(firstOfMonthDate.AddMonths(-1));

            var previousMonthUsage = GetMonthlyPreviousUsage(lastMonthUsages); 
            lblMonth.Text = firstOfMonthDate.ToString("MMMM");


            // Both months at zero would give 0/0 (NaN), so this case returns early with a neutral
            // label.
            if (monthlyDaysTotal == 0 && previousMonthUsage == 0)
            {
                vsTrend.Rotation = 0;
                vsLbl.Text = "-0% vs Last month";
                vsTrend.Rotation = 90;
                return;
            }

            // When the previous month is 0 and this month is not, float division gives infinity
            // rather than throwing; the check below catches that case.
            var trend = monthlyDaysTotal / previousMonthUsage;

            // Turns the ratio into a percentage with one decimal. For example, 0.5 / 0.8 = 0.625
            // becomes 62.5.
            trend = (float)Math.Round(trend * 100, 1);

            // Any gain is shown as the share above last month with an upward arrow; growth from
            // a zero month is shown as +100%.
            if (trend > 100 || float.IsInfinity(trend))
            {
                trend = float.IsInfinity(trend) ? 100 : trend - 100;
                vsTrend.Rotation = -90;
                vsLbl.Text =  "+" + trend.ToString() + "% vs Last month";
                return;
            }

            // An exact match with last month gets the same neutral display as two empty months.
            if (trend == 100)
            {
                vsTrend.Rotation = 0;
                vsLbl.Text = "-0% vs last month";
                vsTrend.Rotation = 90;
                return;
            }

            // Shows the shortfall from 100. For example, a trend of 62.5 displays "-37.5% vs last
            // month".
            vsLbl.Text = "-" + (100 - trend).ToString() + "% vs last month";
            if (trend < 0) trend = -1 * trend;
            // The arrow's width follows the percentage, so a smaller share of last month draws a
            // narrower arrow.
            vsTrend.WidthRequest = trend;
            vsTrend.Rotation = 90;
        }
    }
}
