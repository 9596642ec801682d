/*
 * Hosts one swappable view in the page's bottom bar grid. Setting BottomBarPageContent runs a
 * change handler that pulls the previous view out of bottomBarGrid and places the new one in
 * column 0, row 0.
 */
using Galnovik.XamarinForms.Converters;
using velreza.Infrastructure;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BottomBarPage : TopBarPageBase
    {
        public BottomBarPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// No default value is given, so it starts as null and the first assignment reaches the
        /// handler with a null oldValue.
        /// </summary>
        public static BindableProperty BottomBarPageContentProperty = BindableProperty.Create(
            nameof(BottomBarPageContent),
            typeof(View),
            typeof(BottomBarPage),
            propertyChanged: BottomBarPageContentPropertyChanged);
        public View BottomBarPageContent
        {
            get => (View)GetValue(BottomBarPageContentProperty);
            set => SetValue(BottomBarPageContentProperty, value);
        }

        private static void BottomBarPageContentPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var bottombarPage = (BottomBarPage)bindable;

            // Remove old content if exists
            if (oldValue != null)
            {
                var oldContent = (View)oldValue;
                // The old view is removed only while it is still a child of the grid, so one
                // already removed elsewhere is skipped.
                if (bottombarPage.bottomBarGrid.Children.Contains(oldContent))
                    bottombarPage.bottomBarGrid.Children.Remove(oldContent);
            }

            // Add new content if needed
            if (newValue != null)
            {
                var newContent = (View)newValue;
                // Column 0, row 0; any other children in that cell share it with the new view.
                bottombarPage.bottomBarGrid.Children.Add(newContent, 0, 0);
            }
        }
    }
}
