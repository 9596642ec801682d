/*
 * Builds a cell template that shows each bound item as a ProfileResult view, spaced 24 units below
 * the next.
 */
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommunityChallengeDescription : TopBarPageBase
    {
        private static DataTemplate CreateActivityItemTemplate()
        {
            // The factory runs once for each cell created, so every cell gets its own view
            // instance.
            return new DataTemplate(() =>
            {
                var profileResult = new ProfileResult
                {
                    Margin = new Thickness(0, 0, 0, 24)
                };
                // The "." path binds ResultEntry to the whole item in the binding context, not to
                // one of its properties.
                profileResult.SetBinding(ProfileResult.ResultEntryProperty, ".");
                return new ViewCell { View = profileResult };
            });
        }
    }
}
