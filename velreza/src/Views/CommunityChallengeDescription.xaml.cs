/*
 * Code-behind for a page that loads its XAML, sets the activity list's item template in code, and
 * passes taps on list items to the bound view model.
 */
using velreza.Controls;
using Galnovik.XamarinForms.Converters;
using Microsoft.AppCenter.Crashes;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Controls = velreza.Controls;
using Infrastructure = velreza.Infrastructure;
using MarkupExtensions = velreza.MarkupExtensions;
using ViewModels = velreza.ViewModels;

namespace velreza.Views
{
    public partial class CommunityChallengeDescription : TopBarPageBase
    {
        public CommunityChallengeDescription()
        {
            InitializeComponent();
            // This must follow InitializeComponent, which assigns the named activityList field.
            activityList.ItemTemplate = CreateActivityItemTemplate();
        }

        /// <summary>
        /// Taps are ignored when BindingContext is null or another type.
        /// </summary>
        private void OnWorkoutTapped(object sender, ItemTappedEventArgs e)
        {
            (BindingContext as ViewModels.CommunityChallengeDescriptionViewModel)?.SelectResult(sender, e);
        }
    }
}
