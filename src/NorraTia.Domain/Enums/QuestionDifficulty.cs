namespace NorraTia.Domain.Enums;

/// <summary>
/// Difficulty of a question.
/// </summary>
public enum QuestionDifficulty
{
    Easy = 0,
    Medium = 1,
    Hard = 2,
    Expert = 3
}
