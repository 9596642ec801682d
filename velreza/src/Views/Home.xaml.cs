/*
 * Bottom-bar home page that loads its compiled XAML, then sets the bucket list's item template.
 */
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Home : BottomBarPage {
        public Home() {
            InitializeComponent();
            // Runs after InitializeComponent, which builds the page's XAML-defined elements.
            contentBucketList.ItemTemplate = CreateContentBucketTemplate();
        }
    }
}
