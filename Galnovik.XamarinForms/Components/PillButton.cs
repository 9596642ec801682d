namespace Galnovik.XamarinForms.Components
{
    /// <summary>
    /// A button shaped as a pill: its corner radius is half its height.
    /// </summary>
    public class PillButton : Forms9Patch.Button
    {
        public PillRenderer PillRenderer { get; } = new PillRenderer();

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            BorderRadius = (float)(height / 2);
        }
    }
}
