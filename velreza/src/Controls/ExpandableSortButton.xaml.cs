/*
 * Shows one sort option as a button whose text is its Filter's name, and highlights it when that
 * filter is the active one. Clicking an inactive button writes its Filter into the two-way
 * bindable ActiveSortFilter. Every change to ActiveSortFilter makes the button compare the new
 * value with its own Filter, then set Toggled and switch the background between the theme's
 * primary colour and DisabledColor.
 */
using static velreza.Infrastructure.SortingService;
using Serilog;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Galnovik.Services.Content;
using Galnovik.XamarinForms.Themes;
namespace velreza.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ExpandableSortButton : INotifyPropertyChanged
    {
        public static BindableProperty ActiveSortFilterProperty =
		BindableProperty.Create(
			propertyName: "ActiveSortFilter",
			returnType: typeof(SortFilter<Content>),
			declaringType: typeof(ExpandableSortButton),
			defaultValue: null,
			defaultBindingMode: BindingMode.TwoWay,
			propertyChanged: ActiveSortFilterPropertyChanged);

        public SortFilter<Content> ActiveSortFilter
		{
			get { return (SortFilter<Content>)GetValue(ActiveSortFilterProperty); }
			set { SetValue(ActiveSortFilterProperty, value); }
		}

		static void ActiveSortFilterPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var expandableSortButton = (ExpandableSortButton)bindable;

			// A null new value leaves Toggled and the background as they were.
			if(newValue != null)
			{
				var sortFilter = (SortFilter<Content>)newValue;

				// Uses == between the two filters, so the result depends on how SortFilter defines
				// equality.
				expandableSortButton.Toggled = sortFilter == expandableSortButton.Filter;
				expandableSortButton.BackgroundColor = expandableSortButton.Toggled ? DarkTheme.GetXColorByName("PrimaryMain") : expandableSortButton.DisabledColor;
			}
		}

		public bool Toggled { get; private set; } = false;

        private EventHandler clicked;

		public EventHandler Clicked
        {
			private get 
            {
				return this.clicked;
			}

			set 
            {
				// Each assignment adds the handler to the inner button's Clicked event.
				this.button.Clicked += value;
				this.clicked = value;
			}
        }

        private SortFilter<Content> filter;

		public SortFilter<Content> Filter 
        {
			get 
            {
                return this.filter;
			}
			set 
            {
				this.filter = value;
				// Value must not be null, since its Name becomes the button text.
				this.button.Text = value.Name;
			}
		}

		public ExpandableSortButton()
        {
            InitializeComponent();
		}

		void ButtonClicked(object sender, EventArgs e)
		{
			if(this.Toggled)
			{
				// Clicking the active option changes nothing, so ActiveSortFilter is not set
				// again.
				return;
			}

			this.ActiveSortFilter = this.Filter;
		}

		public static BindableProperty DisabledColorProperty =
		BindableProperty.Create(
			propertyName: "DisabledColor",
			returnType: typeof(Color),
			declaringType: typeof(ExpandableSortButton),
			defaultValue: DarkTheme.GetXColorByName("BackgroundDarkPrimary"),
			defaultBindingMode: BindingMode.OneTime,
			propertyChanged: DisabledColorPropertyChanged);

		public Color DisabledColor
		{
			get { return (Color)GetValue(DisabledColorProperty); }
			set { SetValue(DisabledColorProperty, value); }
		}

		static void DisabledColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var expandableSortFilterButton = bindable as ExpandableSortButton;

			if(expandableSortFilterButton != null)
			{
				if (newValue != oldValue)
				{
					// A toggled button keeps the primary colour; the new disabled colour shows
					// once it is untoggled.
					if (!expandableSortFilterButton.Toggled)
					{
						expandableSortFilterButton.BackgroundColor = (Color)newValue;
					}
				}
			}
		}
	};
}
