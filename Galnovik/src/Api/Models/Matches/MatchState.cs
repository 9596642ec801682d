namespace Galnovik.Api.Models.Matches
{
    /// <summary>
    /// A match status as the server names it (sent with ToString).
    /// </summary>
    public enum MatchState
    {
        COMPLETED
    }
}
