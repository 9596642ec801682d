/*
 * Body for creating an account: login details, names, and whether the user accepts marketing.
 */
namespace Galnovik.Services.User.Authentication
{
    public class SignupRequest {
        public string email;
        public string displayName;
        public string password;
        public string firstName;
        public string lastName;
        public bool acceptsMarketing;
    }
}
