namespace velreza.Resources.Fonts
{
    /// <summary>
    /// Font keys of the dark theme by text role.
    /// </summary>
    public static class FontNameConstants
    {
        public const string HEADER_TWO = "Label-Standard-Bold";
    }
}
