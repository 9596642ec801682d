using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galnovik.XamarinForms.Themes
{
    /// <summary>
    /// The dark theme's resources (colours, font families, converters), merged into the app's
    /// resources with <c>Resources.MergedDictionaries.Add(new DarkTheme())</c>. The static methods
    /// read the colours by key name from one shared instance.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkTheme : ResourceDictionary
    {
        static readonly Lazy<DarkTheme> colors = new Lazy<DarkTheme>(() => new DarkTheme());

        // The difficulty colour keys by level, 0 (easiest) to 3 (hardest).
        static readonly string[] difficultyColorNames =
        {
            "DifficultyBeginner",
            "DifficultyIntermediate",
            "DifficultyAdvanced",
            "DifficultyExpert",
        };

        public DarkTheme()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The colour of the given key, e.g. "PrimaryMain".
        /// </summary>
        public static Color GetXColorByName(string name)
        {
            return (Color)colors.Value[name];
        }

        /// <summary>
        /// The colour of the given key as a "#RRGGBB" hex string, for HTML and SkiaSharp.
        /// </summary>
        public static string GetColorByName(string name)
        {
            var color = GetXColorByName(name);
            return $"#{ToByte(color.R):X2}{ToByte(color.G):X2}{ToByte(color.B):X2}";
        }

        /// <summary>
        /// The colour of a difficulty level; levels below 0 take the easiest colour and levels
        /// above 3 the hardest.
        /// </summary>
        public static Color ColorFromDifficulty(int difficulty)
        {
            int level = Math.Max(0, Math.Min(difficulty, difficultyColorNames.Length - 1));
            return GetXColorByName(difficultyColorNames[level]);
        }

        static int ToByte(double component)
        {
            return (int)Math.Round(component * 255);
        }
    }
}
