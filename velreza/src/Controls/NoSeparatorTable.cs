/*
 * A TableView subclass that adds nothing beyond an empty constructor.
 */
using Xamarin.Forms;

namespace velreza.Controls
{
    public class NoSeparatorTable : TableView
    {
        public NoSeparatorTable()
        {
        }
    }
}
