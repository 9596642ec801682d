/*
 * A Label subclass that adds no behaviour of its own.
 */
using Xamarin.Forms;

namespace velreza.Controls
{
    public class AutoSizeLabel : Label
    {
        #region Constructors

        public AutoSizeLabel()
        {
        }

        #endregion
    }
}
