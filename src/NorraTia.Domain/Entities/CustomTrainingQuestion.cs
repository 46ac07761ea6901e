/*
 * One quiz question within a module, with its options and correct answer held as JSON strings
 * whose shape depends on QuestionType. Create and Update assign values without validation, and
 * IsActive lets a question be switched off without deleting it. The owning module keeps its own
 * QuestionCount, which nothing here updates.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;
public class CustomTrainingQuestion : BaseEntity
{
    // Foreign Keys
    public Guid ModuleId { get; private set; }

    // Properties
    public string QuestionText { get; private set; } = string.Empty;
    public string QuestionType { get; private set; } = "MultipleChoice"; // MultipleChoice, TrueFalse, FillInBlank, Ordering
    public string? OptionsJson { get; private set; } // JSON array of options for multiple choice
    /// <summary>
    /// Stored as raw JSON text; nothing here parses it or checks it against OptionsJson.
    /// </summary>
    public string CorrectAnswerJson { get; private set; } = string.Empty; // JSON: single value or array for ordering
    public string? Explanation { get; private set; }
    public string Difficulty { get; private set; } = "Beginner"; // Beginner, Intermediate, Advanced
    public int Points { get; private set; } = 10;
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; } = true;

    // Navigation Properties
    public virtual CustomTrainingModule Module { get; set; } = null!;

    private CustomTrainingQuestion() { }

    public static CustomTrainingQuestion Create(
        Guid moduleId,
        string questionText,
        string questionType,
        string? optionsJson,
        string correctAnswerJson,
        string? explanation,
        string difficulty = "Beginner",
        int points = 10,
        int sortOrder = 0)
    {
        // IsActive is not set here and keeps its default of true.
        return new CustomTrainingQuestion
        {
            ModuleId = moduleId,
            QuestionText = questionText,
            QuestionType = questionType,
            OptionsJson = optionsJson,
            CorrectAnswerJson = correctAnswerJson,
            Explanation = explanation,
            Difficulty = difficulty,
            Points = points,
            SortOrder = sortOrder,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Update replaces every field except SortOrder and IsActive, so passing null for optionsJson
    /// clears the stored options.
    /// </summary>
    public void Update(string questionText, string questionType, string? optionsJson, string correctAnswerJson, string? explanation, string difficulty, int points)
    {
        QuestionText = questionText;
        QuestionType = questionType;
        OptionsJson = optionsJson;
        CorrectAnswerJson = correctAnswerJson;
        Explanation = explanation;
        Difficulty = difficulty;
        Points = points;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Neither method checks the current state, so each call refreshes UpdatedAt.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
        UpdatedAt = DateTime.UtcNow;
    }
}
