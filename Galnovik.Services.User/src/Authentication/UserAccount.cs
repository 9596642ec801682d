using System;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using Serilog;

namespace Galnovik.Services.User.Authentication
{
    public class UserAccount
    {
        /// <summary>
        /// User's email address
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Refresh token that can be used to get a new access token when it expires
        /// </summary>
        public string Refresh { get; set; }

        /// <summary>
        /// Username displayed to other Galnovik users. Can contain non-letter characters such as emojis or special characters that don't work with voice commands.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// First name of the user
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Last name of the user, can be empty or absent
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// Full display name of the user, for ease of use in the app without code copies
        /// </summary>
        public string FullName
        {
            // With a missing LastName this leaves a trailing space, for example "Ana ".
            get { return FirstName + " " + LastName; }
        }

        /// <summary>
        /// User ID that's used to keep track of them in the database
        /// </summary>
        public string Uuid { get; set; }

        private string profileImage;

        /// <summary>
        ///  User's profile image if set or automatically generated based off their name
        /// </summary>
        public string ProfileImage 
        {  
            // Never returns empty: falls back to a generated avatar URL built from the user's
            // initials.
            get 
            { 
                if (string.IsNullOrEmpty(profileImage)) 
                { 
                    return GenerateUserImage(); 
                } 
                else 
                { 
                    return profileImage; 
                } 
            } 
            
            set
            {
                profileImage = value;
                // Raised on every assignment, even when the value is unchanged; the handler
                // receives the resolved image, which may be the generated fallback.
                OnProfileImageChanged();
            }
        }

        /// <summary>
        /// Will be triggered every time the profile image gets changed
        /// </summary>
        public event EventHandler<string> ProfileImageChanged;

        protected virtual void OnProfileImageChanged()
        {
            EventHandler<string> handler = ProfileImageChanged;
            handler?.Invoke(this, ProfileImage);
        }

        /// <summary>
        /// Generate a profile image based off the user's name as fallback if they don't have a profile image set up
        /// </summary>
        /// <returns>Image URL link</returns>
        public string GenerateUserImage()
        {
            string letters = "";
            // Display-name initial is used only when both first and last names are empty. For
            // example, FirstName "Ana" and LastName "Lee" give "AL".
            if (string.IsNullOrEmpty(FirstName) && string.IsNullOrEmpty(LastName) && !string.IsNullOrEmpty(DisplayName))
            {
                letters = DisplayName.Substring(0, 1);
            }
            else
            {
                if (!string.IsNullOrEmpty(FirstName))
                {
                    letters = FirstName.Substring(0, 1);
                }


                if (!string.IsNullOrEmpty(LastName))
                {
                    letters += LastName.Substring(0, 1);
                }
            }
            // An empty letters string still produces a URL, just with an empty name parameter.
            // GALNOVIK_AVATAR_URL, when set, is the avatar service's address instead of the public one.
            return (Environment.GetEnvironmentVariable("GALNOVIK_AVATAR_URL") ?? "https://ui-avatars.com/api/") + "?name="+letters+"&background=ffffff&color=010101&rounded=false&size=512&bold=true";
        }
    }

    public class UserJsonFile
    {
        /// <summary>
        /// Starts empty so the user list is never null.
        /// </summary>
        public List<UserAccount> Users = new List<UserAccount>();
    }
}
