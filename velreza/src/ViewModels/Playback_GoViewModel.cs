/*
 * Playback_GOViewModel has an empty body, so every playback property, command and navigation
 * handler it exposes comes from Playback_ThumboxerViewModel.
 */
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using velreza.Analytics;
using velreza.Infrastructure;
using Galnovik;
using Galnovik.Api.Client;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using Rectangle = SkiaSharp.SKRect;
using Point = SkiaSharp.SKPoint;
using Size = SkiaSharp.SKSize;


namespace velreza.ViewModels
{
	/// <summary>
	/// Uses the Playback_ThumboxerViewModel behaviour unchanged; it only passes its services to the
	/// base constructor.
	/// </summary>
	public class Playback_GOViewModel : Playback_ThumboxerViewModel
	{
		/// <summary>
		/// Each parameter is forwarded one for one in the base constructor's order, so any change
		/// to the services the base requires must be mirrored in this signature.
		/// </summary>
		public Playback_GOViewModel(INavigationService navigationService, IUserService userService, IBluetoothService headUnitService, IContentService contentService, IVolumeService volumeService) : base(navigationService, userService, headUnitService, contentService, volumeService)
		{

		}
	}
}
