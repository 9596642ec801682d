using System;
using System.Threading.Tasks;
using Galnovik.Services.User;
using velreza.Analytics;
using velreza.Infrastructure;
using velreza.Utils;
using Xamarin.Forms;
using static Galnovik.Services.Content.ContentTypes;

namespace Galnovik.Services.Content
{
    /// <summary>
    /// Content helpers that need Xamarin.Forms or the app's shared selection.
    /// </summary>
    public static class ContentExtensions
    {
        /// <summary>
        /// Freestyle has no art of its own and shows the freestyle tile; other content its image URL.
        /// </summary>
        public static ImageSource GetImage(this Content content)
        {
            if (content.WorkoutType == WorkoutTypes.Freestyle)
            {
                return ImageSource.FromFile(LBImage.Get("Profile.FSTile.png"));
            }
            return content.ImageURL;
        }

        /// <summary>
        /// Music art is square and is shown whole; video tiles are wide and fill the square frame.
        /// </summary>
        public static Aspect GetAspect(this Content content)
        {
            return content.WorkoutType == WorkoutTypes.PunchTrack || content.WorkoutType == WorkoutTypes.Thumboxer
                ? Aspect.AspectFit
                : Aspect.AspectFill;
        }

        /// <summary>
        /// Toggles the favourite of the track on show (the history song when it differs from the
        /// current one), on the catalogue's copy too, saves it to the preferences and hands the
        /// track to onChanged.
        /// </summary>
        public static async Task FavoriteWorkout(this IContentService contentService, IUserService userService, Action<Content> onChanged)
        {
            var song = ContentSelection.CurrentSong != ContentSelection.HistorySong
                ? ContentSelection.HistorySong
                : ContentSelection.CurrentSong;
            var track = song?.Track;
            if (track == null) return;

            track.Favorite = !track.Favorite;
            var cached = await contentService.GetContentByID(track.Id, false, Device.Idiom == TargetIdiom.Tablet);
            if (cached != null && cached != track) cached.Favorite = track.Favorite;

            if (track.Favorite)
                userService.Preferences.AddFavorite(track.WorkoutType, track.Id);
            else
                userService.Preferences.RemoveFavorite(track.WorkoutType, track.Id);
            AnalyticsClient.ContentStarred(ContentTypes.ToString(track.WorkoutType), song, track.Favorite, GalnovikViewModelBase.CurrentPageName);

            onChanged?.Invoke(track);
        }
    }
}
