namespace velreza.Infrastructure
{
    /// <summary>
    /// The difficulty levels as the numbers stored in SongSelection.Difficulty.
    /// </summary>
    public static class DifficultyId
    {
        public const int EASY = 0;
        public const int INTERMEDIATE = 1;
        public const int ELITE = 2;
    }
}
