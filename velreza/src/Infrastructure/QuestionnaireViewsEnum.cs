namespace velreza.Infrastructure
{
    /// <summary>
    /// Questionnaire screens in the order they are shown; ToString() gives the page name.
    /// </summary>
    public enum QuestionnaireViewsEnum
    {
        Questionnaire_Weight,
        Questionnaire_Genre,
        Questionnaire_UsePlan,
        Questionnaire_Goals
    }
}
