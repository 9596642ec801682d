/*
 * Body for a password reset, holding only the account's email.
 */
namespace Galnovik.Services.User.Authentication
{
    public class ResetPasswordRequest {
        public string email;
    }
}
