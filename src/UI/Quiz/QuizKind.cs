/*
 * Defines a fixed set of named quiz kinds with no explicit values, so each member's number comes
 * from its position.
 */
namespace MiroRo.UI.Quiz
{
    public enum QuizKind
    {
        /// <summary>
        /// Values start at zero in declaration order: CreateFrame is 0, CreateDialogue 1 and
        /// ArtExchange 38. Inserting or reordering members shifts every later value wherever these
        /// are cast or stored as numbers.
        /// </summary>
        CreateFrame,
        CreateDialogue,
        CreateEvaluate,
        CreateChoice,
        CreateFork,
        CreateBeginning,
        CreateEndOfChapter,
        CreateSound,
        CreateAction,
        CreateDescription,
        CreateRisk,
        CreateVariable,
        CreateAudio,
        SheetName,
        ChapterName,
        Character,
        Differentiate,
        Variation,
        SpellCheck,
        FrameDeets,
        FrameName,
        DialogueText,
        DialogueCharacter,
        DialogueDeets,
        ChoiceText,
        BeginningName,
        EndOfChapterName,
        SoundDeets,
        ActionAnnouncement,
        EvaluateConditionEdit,
        RiskDeets,
        ChoiceGateEdit,
        CheckOrder,
        Complain,
        Publish,
        RenameSeries,
        DevPoint,
        Play,
        ArtExchange
    }
}
