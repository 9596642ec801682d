/*
 * A two-button toggle control that lets the user pick at most one of two filters, either content
 * filters or result history filters, and keeps its highlight in step with a bound collection of
 * active filters. A click adds the tapped filter to the bound collection and removes the other
 * one. Each change to that collection then recomputes State through GetState, and setting State
 * recolours the two frames. Filter1 and Filter2 should be set before a collection is bound;
 * otherwise GetState logs the exception it hits and reports 0.
 */
using System;
using System.Collections.ObjectModel;
using velreza.Infrastructure;
using Galnovik;
using Galnovik.Services.Content;
using Galnovik.XamarinForms.Themes;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class ToggleFilterButtons : Grid
	{
		/// <summary>
		/// Assigning a non-null collection subscribes to its changes, so State follows every later
		/// Add or Remove on it.
		/// </summary>
		public static BindableProperty ActiveContentFiltersProperty =
			BindableProperty.Create ("ActiveContentFilters",
				typeof (ObservableCollection<ContentFilter<Content>>),
				typeof (ToggleFilterButtons),
				null,
				defaultBindingMode: BindingMode.TwoWay,
				propertyChanged: ActiveContentFiltersPropertyChanged);

		public static BindableProperty ActiveResultFiltersProperty =
			BindableProperty.Create ("ActiveResultFilters",
				typeof (ObservableCollection<HistoryFilter<ResultEntry>>),
				typeof (ToggleFilterButtons),
				null,
				defaultBindingMode: BindingMode.TwoWay,
				propertyChanged: ActiveResultFiltersPropertyChanged);

		/// <summary>
		/// 0 means neither filter is active, 1 means Filter1 is active and 2 means Filter2 is
		/// active; writes go through the State setter, which also repaints the frames.
		/// </summary>
		int state;
		object filter1;
		object filter2;

		public ToggleFilterButtons ()
		{
			InitializeComponent ();
			// The left frame rounds only its outer corners so the pair reads as one segmented
			// control; off iOS the inner corners keep a radius of 3 instead of 0.
			frame1.CornerRadius = Device.RuntimePlatform == "iOS"
				? new CornerRadius (8, 0, 8, 0)
				: new CornerRadius (8, 3, 8, 3);
			frame2.CornerRadius = Device.RuntimePlatform == "iOS"
				? new CornerRadius (0, 8, 0, 8)
				: new CornerRadius (3, 8, 3, 8);
		}

		public int State {
			get => state;

			private set {
				state = value;
				// In state 0 both frames take the secondary colour.
				frame1.BackgroundColor = state == 1
					? DarkTheme.GetXColorByName ("PrimaryMain")
					: DarkTheme.GetXColorByName ("BackgroundDarkSecondary");
				frame2.BackgroundColor = state == 2
					? DarkTheme.GetXColorByName ("PrimaryMain")
					: DarkTheme.GetXColorByName ("BackgroundDarkSecondary");
			}
		}

		public object Filter1 {
			get => filter1;

			set {
				filter1 = value;

				// Only the two known filter types update the label; any other value is stored, but
				// the button text stays as it was.
				switch (value) {
					case ContentFilter<Content> cf:
						button1.Text = cf.Name;
						break;
					case HistoryFilter<ResultEntry> rf:
						button1.Text = rf.Name;
						break;
				}
			}
		}

		public object Filter2 {
			get => filter2;

			set {
				filter2 = value;

				switch (value) {
					case ContentFilter<Content> cf:
						button2.Text = cf.Name;
						break;
					case HistoryFilter<ResultEntry> rf:
						button2.Text = rf.Name;
						break;
				}
			}
		}

		public ObservableCollection<ContentFilter<Content>> ActiveContentFilters {
			get => (ObservableCollection<ContentFilter<Content>>) GetValue (ActiveContentFiltersProperty);
			set => SetValue (ActiveContentFiltersProperty, value);
		}

		static void ActiveContentFiltersPropertyChanged (BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is ToggleFilterButtons view) {
				// A null collection is ignored, so State keeps its previous value.
				if (newValue != null) {
					view.ActiveContentFilters = (ObservableCollection<ContentFilter<Content>>) newValue;
					view.State = view.GetState ();
					// This handler is how a click reaches the highlight: the click edits the
					// collection, and the change event recomputes State.
					view.ActiveContentFilters.CollectionChanged += (sender, e) => {
						view.State = view.GetState ();
					};
				}
			}
		}

		public ObservableCollection<HistoryFilter<ResultEntry>> ActiveResultFilters {
			get => (ObservableCollection<HistoryFilter<ResultEntry>>) GetValue (ActiveResultFiltersProperty);
			set => SetValue (ActiveResultFiltersProperty, value);
		}

		static void ActiveResultFiltersPropertyChanged (BindableObject bindable, object oldValue, object newValue)
		{
			if (bindable is ToggleFilterButtons view) {
				if (newValue != null) {
					view.ActiveResultFilters = (ObservableCollection<HistoryFilter<ResultEntry>>) newValue;
					view.State = view.GetState ();
					view.ActiveResultFilters.CollectionChanged += (sender, e) => {
						view.State = view.GetState ();
					};
				}
			}
		}

		void button1Clicked (object sender, EventArgs e)
		{
			// When the Premium check fires, the click leaves the filters untouched.
			if (BlockThumboxer())
			{ 
				return; 
			}

			switch (Filter1) {
				case ContentFilter<Content> cf: {
					// Tapping the active button clears it; otherwise the other filter is removed
					// before this one is added, so at most one of the pair is active. Example: in
					// state 2, tapping button1 removes Filter2 (state becomes 0 via the change
					// event), then adds Filter1 (state becomes 1).
					if (state == 1) {
						ActiveContentFilters?.Remove (cf);
					} else {
						ActiveContentFilters?.Remove ((ContentFilter<Content>) Filter2);
						ActiveContentFilters?.Add (cf);
					}
					break;
				}
				case HistoryFilter<ResultEntry> rf: {
					if (state == 1) {
						ActiveResultFilters?.Remove (rf);
					} else {
						ActiveResultFilters?.Remove ((HistoryFilter<ResultEntry>) Filter2);
						ActiveResultFilters?.Add (rf);
					}
					break; }
			}
		}

		void button2Clicked (object sender, EventArgs e)
		{
			if (BlockThumboxer ())
			{
				return;
			}

			switch (Filter2) {
				case ContentFilter<Content> cf: {
					// Mirrors button1Clicked, with the roles of the two filters swapped.
					if (state == 2) {
						ActiveContentFilters?.Remove (cf);
					} else {
						ActiveContentFilters?.Remove ((ContentFilter<Content>) Filter1);
						ActiveContentFilters?.Add (cf);
					}
					break; }
				case HistoryFilter<ResultEntry> rf: {
					if (state == 2) {
						ActiveResultFilters?.Remove (rf);
					} else {
						ActiveResultFilters?.Remove ((HistoryFilter<ResultEntry>) Filter1);
						ActiveResultFilters?.Add (rf);
					}
					break; }
			}
		}

		bool BlockThumboxer()
		{
			// The name comes only from Filter1, so both buttons are guarded by the first filter's
			// name.
			var name = string.Empty;
			if (Filter1 is ContentFilter<Content> cf)
			{
				name = cf.Name;
			}
			else
			{
				if (Filter1 is HistoryFilter<ResultEntry> rf)
				{
					name = rf.Name;
				}
			}

			// Shows an alert and returns true only when that name is "Premium" and the playback
			// service's game type is Thumboxer.
			if (name == "Premium" && PlaybackService.gameType == ContentTypes.WorkoutTypes.Thumboxer)
			{
				Application.Current.MainPage.DisplayAlert(string.Empty, "Premium music cannot be played in Thumboxer. Please punch it on a Galnovik device!", "OK");
				return true;
			}

			return false;
		}

		int GetState ()
		{
			// A null filter, or a cast to the other filter type, throws here; the exception is
			// logged and the method returns 0.
			try {
				if (ActiveContentFilters != null) {
					foreach (var activeFilter in ActiveContentFilters) {
						// Filters match by Name, FilterGroup and FilterFunction, not by reference;
						// Filter1 is tested before Filter2 for each entry, so the first matching
						// entry in collection order decides the state.
						if (((ContentFilter<Content>)Filter1).Name == activeFilter.Name &&
						  ((ContentFilter<Content>)Filter1).FilterGroup == activeFilter.FilterGroup &&
						  ((ContentFilter<Content>)Filter1).FilterFunction == activeFilter.FilterFunction) {
							// Storing the collection's own instance means the next click passes
							// that instance to Remove.
							Filter1 = activeFilter;
							return 1;
						}

						if (((ContentFilter<Content>)Filter2).Name == activeFilter.Name &&
						  ((ContentFilter<Content>)Filter2).FilterGroup == activeFilter.FilterGroup &&
						  ((ContentFilter<Content>)Filter2).FilterFunction == activeFilter.FilterFunction) {
							Filter2 = activeFilter;
							return 2;
						}
					}
				}

				// Reached only when the content list is null or holds no match.
				if (ActiveResultFilters != null) {
					foreach (var activeFilter in ActiveResultFilters) {
						if (((HistoryFilter<ResultEntry>)Filter1).Name == activeFilter.Name &&
						  ((HistoryFilter<ResultEntry>)Filter1).FilterGroup == activeFilter.FilterGroup &&
						  ((HistoryFilter<ResultEntry>)Filter1).FilterFunction == activeFilter.FilterFunction) {
							Filter1 = activeFilter;
							return 1;
						}

						if (((HistoryFilter<ResultEntry>)Filter2).Name == activeFilter.Name &&
						  ((HistoryFilter<ResultEntry>)Filter2).FilterGroup == activeFilter.FilterGroup &&
						  ((HistoryFilter<ResultEntry>)Filter2).FilterFunction == activeFilter.FilterFunction) {
							Filter2 = activeFilter;
							return 2;
						}
					}
				}
			} catch (Exception e) {
				Log.Error (e, e.Message);
			}

			// No match in either collection leaves neither button highlighted.
			return 0;
		}
	}
}
