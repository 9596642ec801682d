/*
 * Builds the daily punch goal page from its compiled XAML and, only on tablets, enlarges selected
 * grid rows, fonts and widths by half. Phones and other idioms keep the sizes set in XAML.
 */
using Galnovik.XamarinForms.Components;
using velreza.Controls;
using velreza.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SetDailyPunchGoal : TopBarPageBase
    {
        public SetDailyPunchGoal()
        {
            // Must run before the tablet block, because it creates the named elements that block
            // reads; touching them earlier would hit null references.
            InitializeComponent();
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // GridLength is immutable, so each row gets a new one that keeps its unit type: an
                // absolute row of 40 becomes 60, while a star row grows its share against the rows
                // left unscaled.
                this.baseGridRow1.Height = new GridLength(1.5 * this.baseGridRow1.Height.Value, this.baseGridRow1.Height.GridUnitType);
                this.baseGridRow5.Height = new GridLength(1.5 * this.baseGridRow5.Height.Value, this.baseGridRow5.Height.GridUnitType);
                this.baseGridRow7.Height = new GridLength(1.5 * this.baseGridRow7.Height.Value, this.baseGridRow7.Height.GridUnitType);
                this.baseGridRow9.Height = new GridLength(1.5 * this.baseGridRow9.Height.Value, this.baseGridRow9.Height.GridUnitType);
                this.baseGridRow10.Height = new GridLength(1.5 * this.baseGridRow10.Height.Value, this.baseGridRow10.Height.GridUnitType);
                this.baseGridRow13.Height = new GridLength(1.5 * this.baseGridRow13.Height.Value, this.baseGridRow13.Height.GridUnitType);
                // Values are multiplied in place, so a XAML font size of 20 becomes 30.
                this.headerLabel.FontSize *= 1.5;
                this.headerDivider.WidthRequest *= 1.5;
                this.explainerLabel.FontSize *= 1.5;
                this.explainerLabel.WidthRequest *= 1.5;
                // All three font sizes of each fill meter are scaled together so their numbers and
                // text keep the same proportions.
                this.dailyFillMeter.BottomNumberFontSize *= 1.5;
                this.dailyFillMeter.TopNumberFontSize *= 1.5;
                this.dailyFillMeter.TextFontSize *= 1.5;
                this.weeklyFillMeter.BottomNumberFontSize *= 1.5;
                this.weeklyFillMeter.TopNumberFontSize *= 1.5;
                this.weeklyFillMeter.TextFontSize *= 1.5;
                this.inputLabel.FontSize *= 1.5;
                this.inputLabel.WidthRequest *= 1.5;
                this.input.FontSize *= 1.5;
                this.input.WidthRequest *= 1.5;
                this.inputLine.WidthRequest *= 1.5;
                this.button.WidthRequest *= 1.5;
                this.buttonLabel.FontSize *= 1.5;
            }
        }
    }
}
