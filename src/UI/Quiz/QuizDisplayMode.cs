namespace MiroRo.UI.Quiz
{
    /// <summary>
    /// How a step sits in the quiz panel. Accordion: answered steps fold into one-line rows
    /// above the open step, and a click on a row opens it again.
    /// </summary>
    public enum QuizDisplayMode
    {
        Accordion
    }
}
