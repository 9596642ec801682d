/*
 * Checks Account.ValidateLogin over four logins: a bare address and one with a display name pass,
 * while text without "@" and the empty string fail.
 */
using Galnovik.Services.User;
using Xunit;

namespace velreza.Tests.Libraries
{
    public class AccountTests
    {
        [Theory]
        [InlineData("boxer@example.com", true)]
        [InlineData("Boxer <boxer@example.com>", true)]
        [InlineData("boxer.example.com", false)]
        [InlineData("", false)]
        public void LoginMustBeAnEmailAddress(string login, bool valid)
        {
            Assert.Equal(valid, Account.ValidateLogin(login));
        }
    }
}
