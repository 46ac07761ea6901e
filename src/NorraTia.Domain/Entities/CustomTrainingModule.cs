/*
 * A single module within a training program, ordered by SortOrder and holding HTML content plus a
 * cached question count. The factory and Update assign values without validation, and
 * QuestionCount changes only through SetQuestionCount, so callers must set it whenever questions
 * are added or removed.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;
public class CustomTrainingModule : BaseEntity
{
    // Foreign Keys
    public Guid ProgramId { get; private set; }

    // Properties
    public string Title { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string? ContentHtml { get; private set; }
    public int SortOrder { get; private set; }
    public int EstimatedMinutes { get; private set; } = 10;
    /// <summary>
    /// Not derived from Questions; it stays 0 until SetQuestionCount is called.
    /// </summary>
    public int QuestionCount { get; private set; }

    // Navigation Properties
    public virtual CustomTrainingProgram Program { get; set; } = null!;
    public virtual ICollection<CustomTrainingQuestion> Questions { get; set; } = new List<CustomTrainingQuestion>();

    private CustomTrainingModule() { }

    public static CustomTrainingModule Create(
        Guid programId,
        string title,
        string? description,
        string? contentHtml,
        int sortOrder,
        int estimatedMinutes = 10)
    {
        return new CustomTrainingModule
        {
            ProgramId = programId,
            Title = title,
            Description = description,
            ContentHtml = contentHtml,
            SortOrder = sortOrder,
            EstimatedMinutes = estimatedMinutes,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(string title, string? description, string? contentHtml, int estimatedMinutes)
    {
        Title = title;
        Description = description;
        ContentHtml = contentHtml;
        EstimatedMinutes = estimatedMinutes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Any integer is accepted; ties or gaps between sibling modules are not checked here.
    /// </summary>
    public void SetSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetQuestionCount(int count)
    {
        QuestionCount = count;
        UpdatedAt = DateTime.UtcNow;
    }
}
