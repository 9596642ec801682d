using Xamarin.Forms;

namespace velreza.Controls
{
    /// <summary>
    /// An Entry of its own type, so platform renderers can style it; it adds no members.
    /// </summary>
    public class CustomEntry : Entry
    {
    }
}
