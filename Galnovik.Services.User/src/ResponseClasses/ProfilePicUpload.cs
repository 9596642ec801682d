/*
 * Serializable reply to a profile picture upload: outcome, message and the new image URL.
 */
using System;

namespace Galnovik.Services.User.ResponseClasses
{ 
		[Serializable]
		public class ProfilePicUpload
		{     
			public bool success;
			public string message;
			public string profileImageUrl;
		}

	}
