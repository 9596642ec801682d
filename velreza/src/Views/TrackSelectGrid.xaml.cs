/*
 * Code-behind for a compiled XAML page that keeps a content grid's height proportional to its
 * width whenever the grid resizes.
 */
using System;
using velreza.Controls;
using Galnovik.XamarinForms.Components;
using Forms9Patch;
using velreza.ViewModels;
using Galnovik.Services.Content;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;
using Grid = Xamarin.Forms.Grid;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrackSelectGrid : TopBarPageBase
    {
        public TrackSelectGrid()
        {
            InitializeComponent();
        }

        private void ContentGridSizeChanged(object sender, EventArgs e)
        {
            // The cast throws if this handler is attached to anything but a Grid.
            var contentGrid = (Grid)sender;
            // Example: width 316 on a phone gives (316 - 16) * 1.5956 = 478.68; tablets use
            // 1.7842.
            contentGrid.HeightRequest = Device.Idiom == TargetIdiom.Tablet ? (contentGrid.Width - 16) * 1.7842 : (contentGrid.Width - 16) * 1.5956;
        }
    }
}
