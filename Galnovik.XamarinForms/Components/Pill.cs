namespace Galnovik.XamarinForms.Components
{
    /// <summary>
    /// A content view shaped as a pill: its corner radius is half its height.
    /// </summary>
    public class Pill : Forms9Patch.ContentView
    {
        public PillRenderer PillRenderer { get; } = new PillRenderer();

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            BorderRadius = (float)(height / 2);
        }
    }
}
