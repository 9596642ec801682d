namespace Galnovik.XamarinForms.Components
{
    /// <summary>
    /// Settings for the platform renderer that draws a pill: whether it keeps the content clear of
    /// the left and of the right rounded end (both on by default).
    /// </summary>
    public class PillRenderer
    {
        public bool PadLeft { get; set; } = true;

        public bool PadRight { get; set; } = true;
    }
}
