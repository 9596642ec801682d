/*
 * Shapes for the server's JSON error bodies on login and signup, plus the exceptions Account
 * throws to carry them. Each field holds the server's message for that input, and Account wraps
 * these exceptions in a generic Exception before they reach callers.
 */
namespace Galnovik.Services.User
{
    using System;

    [Serializable]
    public class LoginFieldError
    {
        public string error;
        public string email;
        public string password;
    }

    public class LoginResponseError
    {
        public LoginFieldError error;
    }

    [Serializable]
    public class SignupFieldError
    {
        public string error;
        public string email;
        public string password;
        public string displayName;
        public string firstName;
        public string lastName;
    }

    public class SignupRequestError
    {
        public string status;
        public SignupFieldError error;
    }

    public class SignupException : Exception
    {
        public SignupRequestError Error;
    }

    public class LoginException : Exception
    {
        public LoginResponseError Error;
    }
}
