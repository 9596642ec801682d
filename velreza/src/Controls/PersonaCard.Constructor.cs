/*
 * Builds the card, a Grid whose layout is defined in XAML compiled at build time.
 */
using System.Net.Http;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PersonaCard : Grid
    {
        public PersonaCard()
        {
            // Loads the XAML-defined children; named elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
