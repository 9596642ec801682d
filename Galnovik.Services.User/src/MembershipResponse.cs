/*
 * Reply from the status call. Account reads only isPremium from the device and user entries.
 */
namespace Galnovik.Services.User
{
    using System;

    [Serializable]
    public class MembershipResponse
    {
        public MembershipStatus device;
        public MembershipStatus user;
    }

    [Serializable]
    public class MembershipStatus
    {
        public bool isPremium;
        public string type;
        public string status;
    }
}
