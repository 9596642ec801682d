/*
 * XAML page on TopBarPageBase whose constructor only loads its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    public partial class Playback_Freestyle : Controls.TopBarPageBase
    {
        public Playback_Freestyle()
        {
            InitializeComponent();
        }
    }
}
