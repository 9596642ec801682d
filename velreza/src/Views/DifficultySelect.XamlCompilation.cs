using System.Reactive;
using System.Reactive.Linq;
using System.CodeDom.Compiler;
using velreza.Controls;
using velreza.Utilities;
using velreza.ViewModels;
using Galnovik.Api.Exceptions;
using Galnovik.Services.Content;
using XF.Material.Forms.UI;
using Galnovik.Services.Helpers;
using Galnovik.Services.Models;
using Galnovik.Services.Services;
using Galnovik.XamarinForms.Components;
using Plugin.SimpleAudioPlayer.Abstractions;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Image = Xamarin.Forms.Image;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DifficultySelect : TopBarPageBase
    {

    }
}
