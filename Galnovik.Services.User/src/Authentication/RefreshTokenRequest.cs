/*
 * Bodies for trading an email and refresh token for a new access token plus the user's profile
 * details; enableGo starts as null, not false.
 */
namespace Galnovik.Services.User.Authentication
{
    public class RefreshTokenRequest {
        public string email;
        public string refreshToken;
    }

    public class RefreshTokenResponse
	{
		public string displayName;
		public string accessToken;
		public string firstName;
		public string lastName;
		public bool isTrainer;
		public string uuid;
		public bool isPremium;
		public string profileImage;
		public bool? enableGo = null;
    }
}
