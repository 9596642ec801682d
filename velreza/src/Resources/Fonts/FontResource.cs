using System;
using Galnovik.XamarinForms.Themes;

namespace velreza.Resources.Fonts
{
    /// <summary>
    /// Looks up a font family by its key in the dark theme (e.g. "9PatchFont-Standard-Medium"),
    /// for views built in code.
    /// </summary>
    public static class FontResource
    {
        static readonly Lazy<DarkTheme> theme = new Lazy<DarkTheme>(() => new DarkTheme());

        public static string GetFontByName(string name)
        {
            return (string)theme.Value[name];
        }
    }
}
