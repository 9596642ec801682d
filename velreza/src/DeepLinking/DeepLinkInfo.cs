/*
 * Holds one deep link: whether a link is present, its target screen, and the content, challenge
 * and game type it refers to.
 */
using static Galnovik.Services.Content.ContentTypes;

namespace velreza.DeepLinking
{
    public class DeepLinkInfo
    {
        public bool Link = false;
        public string TargetScreen;

        public string ContentId;
        public int? ChallengeId;
        public WorkoutTypes GameType;
    }
}
