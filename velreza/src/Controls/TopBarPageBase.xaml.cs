/*
 * Lets a page host caller-supplied body content beneath a top bar: whenever the bindable content
 * property changes, the old view is taken out of the root grid and the new one is placed at column
 * 0, row 1. On tablets, the constructor enlarges the title and subtitle fonts and moves height
 * from the first top bar row to the second.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TopBarPageBase : GalnovikPageBase
	{
        public static BindableProperty TopBarContentProperty = BindableProperty.Create("TopBarPageContent", typeof(View),
            typeof(TopBarPageBase), null, BindingMode.OneWay, null, TopBarContentPropertyChanged, null, null);

        public View TopBarPageContent {
            get { return (View)GetValue(TopBarContentProperty); }
            set { SetValue(TopBarContentProperty, value); } 
        }

        /// <summary>
        /// The old view is removed only if it is still in the grid, and a null new value adds
        /// nothing, so setting null just clears the content.
        /// </summary>
        private static void TopBarContentPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            TopBarPageBase self = (TopBarPageBase)bindable;
            
            if (oldValue != null)
            {
                View oldContent = (View)oldValue;
                if (self.rootGrid.Children.Contains(oldContent))
                {
                    self.rootGrid.Children.Remove(oldContent);
                }
            }

            if (newValue != null)
            {
                View newContent = (View)newValue;
                self.rootGrid.Children.Add(newContent, 0, 1);
            }
        }
		public TopBarPageBase()
		{
			InitializeComponent();

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                title.FontSize *= 1.5;
                subtitle.FontSize *= 1.5;

                // For a row height of 40, extraHeight is 20; row 0 shrinks by 20 and row 1 grows
                // by 20, so their sum stays the same.
                var extraHeight = topBarRow1.Height.Value * 1.5 - topBarRow1.Height.Value;
                topBarRow0.Height = new GridLength(topBarRow0.Height.Value - extraHeight, topBarRow0.Height.GridUnitType);
                topBarRow1.Height = new GridLength(topBarRow1.Height.Value + extraHeight, topBarRow1.Height.GridUnitType);   
            }
        }
	}
}
