namespace velreza.Infrastructure
{
    /// <summary>
    /// Names of the one-time prompts, as stored by Preferences.SetPromptShown.
    /// </summary>
    public static class PromptsShown
    {
        public const string LegacyDeviceDetected = "LegacyDeviceDetected";
    }
}
