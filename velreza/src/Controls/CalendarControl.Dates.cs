/*
 * Declares the calendar's bindable Dates list, which DatesChanged handles when its value changes,
 * and a week-number helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

namespace velreza.Controls
{
	public partial class CalendarControl : ContentView
	{
		public static BindableProperty DatesProperty = BindableProperty.Create(
			propertyName: "Dates",
			returnType: typeof(List<DateTime>),
			declaringType: typeof(CalendarControl),
			defaultValue: null,
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: DatesChanged);

		/// <summary>
		/// Reads only the pair's key; FirstDay with Sunday makes week 1 run from January 1 to the
		/// first Saturday.
		/// </summary>
		int WeekOfYear(KeyValuePair<DateTime, DateTime> f) => calendar.GetWeekOfYear(f.Key, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
	}
}
