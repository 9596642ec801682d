using Xamarin.Forms;

namespace velreza.Views
{
    /// <summary>
    /// One row of the track list: preview, art, title and artist, length and favourite; its
    /// BindingContext is the row's Content.
    /// </summary>
    public partial class SongTitle : ContentView
    {
        public SongTitle()
        {
            InitializeComponent();
        }
    }
}
