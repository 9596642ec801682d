/*
 * Code-behind for a page that loads its XAML, makes one grid row taller on tablets, and sets a
 * stack layout's bottom padding to the gradient's height whenever the page is resized.
 */
using System.Runtime.CompilerServices;
using velreza.Controls;
using velreza.ViewModels;
using Prism.Mvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views {
    public partial class Filters : TopBarPageBase {
        public Filters() {
            InitializeComponent();

            if (Device.Idiom == TargetIdiom.Tablet) {
                // Keeps the row's unit and scales its value by 1.5, so a height of 40 becomes 60.
                baseGridRow2.Height = new GridLength(1.5 * baseGridRow2.Height.Value, baseGridRow2.Height.GridUnitType);
            }
        }

        protected override void OnSizeAllocated(double width, double height) {
            base.OnSizeAllocated(width, height);
            // Runs on every size allocation, so the padding follows the gradient's current height.
            filtersStackLayout.StackLayoutPadding = new Thickness(0, 0, 0, gradient.Height);
        }
    }
}
