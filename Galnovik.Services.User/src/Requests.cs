/*
 * Request and error shapes for changing a display name. PostQuestionnaire compares the DisplayName
 * and Location messages in the error to choose what to tell the user.
 */
namespace Galnovik.Services.User
{
    using System;

    [Serializable]
    public class ChangeDisplayNameRequest
    {
        public string displayName;
    }

    [Serializable]
    public class ChangeDisplayNameError
    {
        public string DisplayName;
        public string Location;
    }

    [Serializable]
    public class ChangeDisplayNameRequestError
    {
        public string status;
        public ChangeDisplayNameError error;
    }
}
