/*
 * Bodies for an email-and-password login and its reply, which holds a refresh token and an access
 * token.
 */
namespace Galnovik.Services.User.Authentication
{
    public class LoginRequest {
        public string email;
        public string password;
    }

    public class LoginResponse {
        public string refresh;
        public string accessToken;
    }
}
