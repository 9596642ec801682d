using System;
using System.Threading.Tasks;
using DryIoc;
using FineVoodoo.Accessor;
using velreza.Controls;
using velreza.Helpers;
using velreza.Helpers.TrackSelect;
using velreza.Models;
using velreza.Services;
using velreza.ViewModels.TrackSelect;
using Galnovik.Api.Models;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Plugin.SimpleAudioPlayer;
using Prism.Mvvm;
using Prism.Navigation;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrackSelect : TopBarPageBase
    {
        #region SongSelection

        /// <summary>
        /// Handles a tap on the song preview image
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Preview_Tapped(object sender, EventArgs e)
        {
            // The handler expects a TappedImage whose BindingContext is a Content; any other
            // sender or context throws InvalidCastException.
            var content = (Content) ((TappedImage) sender).BindingContext;
            tvModel.SelectedContent = content;

            // Runs the preview off the UI thread so the tap handler returns at once.
            Task.Run(async () => await tvModel.PlayPreview(tvModel.SelectedContent, 0).ConfigureAwait(false));
        }

        /// <summary>
        /// Handles the ToggledToFavorite event of the FavoriteIcon control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The ToggledToFavoriteEventArgs instance containing the event data.</param>
        private void FavoriteIcon_ToggledToFavorite(object sender, ToggledToFavoriteEventArgs e)
        {
            var favoriteIcon = (FavoriteIcon) sender;

            var content = (Content) favoriteIcon.BindingContext;

            // ToggleFavorite receives no track, so the tapped track is selected first.
            tvModel.SelectedContent = content;
            // Playback state is read before toggling. Passing by ref lets this call replace the
            // content that is resumed below.
            var isPlaying = tvModel.IsContentPlaying(ref content, favoriteIcon, null);

            Task.Run(async () =>
            {
                await tvModel.ToggleFavorite(e.Starred).ConfigureAwait(false);

                // Only a preview that was playing before the toggle is resumed.
                if (isPlaying)
                {
                    await tvModel.PlayPreview(content, 0).ConfigureAwait(false);
                }
            });
        }

        #endregion
    }
}
