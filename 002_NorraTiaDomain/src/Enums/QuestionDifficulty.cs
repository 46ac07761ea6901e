namespace NorraTia.Domain.Enums;

/// <summary>
/// Difficulty of a question.
/// </summary>
public enum QuestionDifficulty
{
    Easy = 0,
    Medium = 1
}
