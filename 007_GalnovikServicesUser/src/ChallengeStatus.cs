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
    }
}
