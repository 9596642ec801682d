namespace Galnovik
{
    /// <summary>
    /// Clock strings for lengths and timers, minutes and two-digit seconds: 185 seconds is "3:05".
    /// </summary>
    public static class TimeDisplay
    {
        public static string SecondsToClockString(double seconds)
        {
            var totalSeconds = (int)seconds;
            return $"{totalSeconds / 60}:{totalSeconds % 60:00}";
        }

        public static string MillisecondsToClockString(double milliseconds)
        {
            return SecondsToClockString(milliseconds / 1000);
        }
    }
}
