/*
 * Page deriving from TopBarPageBase whose content is entirely XAML-defined.
 */
using velreza.Controls;

namespace velreza.Views
{
    public partial class SignUp : TopBarPageBase
    {
        public SignUp()
        {
            // Builds the XAML-declared elements; without it the page stays empty.
            InitializeComponent();
        }
    }
}
