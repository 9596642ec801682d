/*
 * Profile questionnaire answers as GetQuestionnaire reads them from the server; the nullable
 * fields let an unanswered question stay null instead of taking a default like zero or false.
 */
using Galnovik.Services.Content;

namespace Galnovik.Services.User.ResponseClasses
{
	public class QuestionnaireInfo
	{
        public string displayName;
        public string firstName;
        public string lastName;
        public string location;
        public char? gender;
        public string dob;
        public float? heightCm;
        public float? weightKg;
        public string music;
        public int? boxingExperience;
        public int? usePlan;
        public string goals;
        public int? lbStatus;
        public bool? hasProfileImage;
    }
}
