/*
 * Holds a puzzle for a layout: its initial state and goals as JSON text, plus a par move count and
 * an optional par time. Create checks the required text and par values and always starts the
 * template unpublished. Publish and Unpublish then flip visibility and can be called in any order,
 * any number of times.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class PuzzleGraphTemplate : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public string InitialStateJson { get; private set; } = string.Empty;
    public string GoalsJson { get; private set; } = string.Empty;
    public int ParMoves { get; private set; }
    public int? ParTimeSeconds { get; private set; }
    /// <summary>
    /// Defaults to "Medium" here and in Create; Create does not check it against any fixed set of
    /// values.
    /// </summary>
    public string DifficultyRating { get; private set; } = "Medium";
    public bool IsPublished { get; private set; }

    private PuzzleGraphTemplate() { }

    public static PuzzleGraphTemplate Create(
        Guid organizationId,
        Guid layoutId,
        string name,
        string description,
        string initialStateJson,
        string goalsJson,
        int parMoves,
        int? parTimeSeconds = null,
        string difficultyRating = "Medium")
    {
        // The JSON arguments only get blank checks and are stored unparsed; description is not
        // validated.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Template name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(initialStateJson))
            throw new ArgumentException("Initial state JSON is required", nameof(initialStateJson));
        if (string.IsNullOrWhiteSpace(goalsJson))
            throw new ArgumentException("Goals JSON is required", nameof(goalsJson));
        if (parMoves < 1)
            throw new ArgumentException("Par moves must be at least 1", nameof(parMoves));
        // Null means no time par. A value must be at least 1, so parTimeSeconds 0 throws while
        // null passes.
        if (parTimeSeconds.HasValue && parTimeSeconds.Value < 1)
            throw new ArgumentException("Par time must be at least 1 second", nameof(parTimeSeconds));

        return new PuzzleGraphTemplate
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            Name = name,
            Description = description,
            InitialStateJson = initialStateJson,
            GoalsJson = goalsJson,
            ParMoves = parMoves,
            ParTimeSeconds = parTimeSeconds,
            DifficultyRating = difficultyRating,
            IsPublished = false,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Publishing an already published template only refreshes UpdatedAt.
    /// </summary>
    public void Publish()
    {
        IsPublished = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Unpublish()
    {
        IsPublished = false;
        UpdatedAt = DateTime.UtcNow;
    }
}
