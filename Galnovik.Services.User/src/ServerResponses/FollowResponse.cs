/*
 * Serializable follow data: FollowResponse holds Following and FollowedBy lists of FollowUser
 * entries (name, image URL, id, alsoFollows flag), and SearchedUser extends FollowUser with a
 * currentUserFollows flag.
 */
using System.Collections.Generic;

namespace Galnovik.Services.User.ServerResponses
{
    [System.Serializable]
    public class SearchedUser : FollowUser
    {
        public bool currentUserFollows;
    }

    [System.Serializable]
    public class FollowUser
    {
        public string displayName;
        public string imageUrl;
        public string uuid;
        public bool alsoFollows;
    }

    [System.Serializable]
    public class FollowResponse
    {
        public List<FollowUser> Following = new List<FollowUser>();
        public List<FollowUser> FollowedBy = new List<FollowUser>();
    }
}
