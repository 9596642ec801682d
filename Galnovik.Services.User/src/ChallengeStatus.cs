namespace Galnovik.Services.User
{
    /// <summary>
    /// Explicit values keep serialized numbers stable; GetWinLossRecord filters on COMPLETED.
    /// </summary>
    public enum ChallengeStatus {
         UNKNOWN = 0,
         NEW = 1,
         VIEWED = 2,
         DECLINED = 3,
         ACCEPTED = 4,
         EXPIRED = 5,
         COMPLETED = 6,
         // Filters and updates the app sends under names of their own (the name is the string
         // the server gets): matches waiting for the user, matches with final results, and a
         // match the challenged user has accepted and still has to play.
         Waiting = 7,
         ClosedFinalResults = 8,
         PendingSelf = 9,
    }
}
