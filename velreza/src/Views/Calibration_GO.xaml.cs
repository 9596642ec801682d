/*
 * Calibration page that shifts its hit animation downward and replays only the animation's tail
 * when an event arrives.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.Controls;

namespace velreza.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Calibration_GO : TopBarPageBase
	{
		public Calibration_GO()
		{			
			InitializeComponent();
			// Recomputed on every resize, so a height of 200 gives an offset of 54.
			hitAnimation.SizeChanged += (_, args) => hitAnimation.TranslationY = hitAnimation.Height * .27;
		}

		void PlayAnimation(System.Object sender, System.EventArgs e)
        {
            // Only the last 15% of progress plays.
            hitAnimation.PlayMinAndMaxProgress(.85f, 1);
        }
	}
}
