namespace NorraTia.Domain.Enums;

/// <summary>
/// Kind of exam a question belongs to.
/// </summary>
public enum QuestionExamType
{
    Written = 0,
    Practical = 1,
    KnowledgeCheck = 2,
    WrittenExam = 3
}
