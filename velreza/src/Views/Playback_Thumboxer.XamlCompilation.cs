using System.Net.Http;
using System.Reactive;
using FFImageLoading.Forms;
using Galnovik.Shared;
using velreza.Controls;
using velreza;
using velreza.Services;
using velreza.ViewModels;
using velreza.Views;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading;
using Serilog;
using FFImageLoading.Helpers;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_Thumboxer : GalnovikPageBase
    {
    }
}
