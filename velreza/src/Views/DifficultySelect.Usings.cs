using Galnovik.Services.Content;
using Prism.Navigation;
using velreza.Controls;
using Xamarin.Forms.Xaml;
using MediaManager;
using FFImageLoading;
using velreza.ViewModels;
using velreza.Model;
using Galnovik.Api.Models;
using dotMorten.Xamarin.Forms;

namespace velreza.Views
{
	public partial class DifficultySelect : TopBarPageBase
	{

	}
}
