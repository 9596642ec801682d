namespace velreza.Infrastructure
{
    /// <summary>
    /// Builds the manifest name of an image embedded in the app assembly, e.g.
    /// "Images.Playback.PlayButton.svg" becomes "velreza.Images.Playback.PlayButton.svg".
    /// </summary>
    public static class ImageResourceString
    {
        public static string GetStringFor(string resourcePath)
        {
            return typeof(ImageResourceString).Assembly.GetName().Name + "." + resourcePath;
        }
    }
}
