/*
 * A ProgressBar subclass that adds no behaviour of its own here.
 */
using Xamarin.Forms;

namespace velreza.Controls
{
    public class RoundedProgressBar : ProgressBar
    {
        public RoundedProgressBar()
        {
        }
    }
}
