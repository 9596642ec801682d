/*
 * Image button whose command parameter follows the bound content item's Id each time its binding
 * context changes.
 */
using Xamarin.Forms;

using Galnovik.Services.Content;

namespace velreza.Controls
{
    public class TrackFavoriteButton : SVGImageButton
    {
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            CommandParameter = ((Content)BindingContext)?.Id;
        }
    }
}
