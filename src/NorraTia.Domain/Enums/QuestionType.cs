namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of a quiz or exam question.
/// </summary>
public enum QuestionType
{
    MultipleChoice = 0,
    TrueFalse = 1,
    MultipleSelect = 2,
    Sequencing = 3,
    Matching = 4,
    SingleChoice = 5
}
