using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a daily operational puzzle that all players worldwide attempt
/// Resets at midnight UTC with new puzzle
/// </summary>
public class OperationsDaily : BaseEntity
{
    /// <summary>
    /// Puzzle date (reset at midnight UTC)
    /// </summary>
    public DateTime PuzzleDate { get; private set; }
    
    /// <summary>
    /// Puzzle number (incremental from system start)
    /// </summary>
    public int PuzzleNumber { get; private set; }
    
    /// <summary>
    /// Type of puzzle challenge
    /// </summary>
    public string PuzzleType { get; private set; } = string.Empty;
    
    /// <summary>
    /// Primary mechanical category derived from the puzzle type.
    /// Stored for fast filtering/analytics without changing the legacy persisted discriminator.
    /// </summary>
    public string PuzzleCategory { get; private set; } = Enums.PuzzleCategory.Switching.ToString();
    
    /// <summary>
    /// Difficulty level (1-5)
    /// </summary>
    public int DifficultyLevel { get; private set; }
    
    /// <summary>
    /// Puzzle title
    /// </summary>
    public string Title { get; private set; } = string.Empty;
    
    /// <summary>
    /// Puzzle description/briefing
    /// </summary>
    public string Description { get; private set; } = string.Empty;
    
    /// <summary>
    /// Puzzle configuration (JSON serialized)
    /// Contains initial setup, constraints, target configuration
    /// </summary>
    public string Configuration { get; private set; } = string.Empty;
    
    /// <summary>
    /// Solution steps (JSON serialized)
    /// </summary>
    public string Solution { get; private set; } = string.Empty;
    
    /// <summary>
    /// Optimal number of actions/moves
    /// </summary>
    public int OptimalMoves { get; private set; }
    
    /// <summary>
    /// Target completion time in seconds
    /// </summary>
    public int TargetTimeSeconds { get; private set; }
    
    /// <summary>
    /// Base points awarded for completion
    /// </summary>
    public int BasePoints { get; private set; }
    
    /// <summary>
    /// Total attempts by all players
    /// </summary>
    public int TotalAttempts { get; private set; }
    
    /// <summary>
    /// Total successful completions
    /// </summary>
    public int SuccessfulCompletions { get; private set; }
    
    /// <summary>
    /// Average completion time (for successful attempts)
    /// </summary>
    public decimal? AverageCompletionTime { get; private set; }
    
    /// <summary>
    /// Puzzle is active and available
    /// </summary>
    public bool IsActive { get; private set; }
    
    /// <summary>
    /// Available from this UTC date
    /// </summary>
    public DateTime AvailableFrom { get; private set; }
    
    /// <summary>
    /// Expires at (midnight UTC next day)
    /// </summary>
    public DateTime ExpiresAt { get; private set; }

    public Guid? TemplateId { get; private set; }
    public int? TemplateVersion { get; private set; }
    
    // Navigation Properties
    public virtual PuzzleTemplate? Template { get; private set; }
    
    // Navigation Properties
    public virtual ICollection<DailyPuzzleAttempt> Attempts { get; private set; } = new List<DailyPuzzleAttempt>();

    private OperationsDaily() { }

    public static OperationsDaily Create(
        DateTime puzzleDate,
        int puzzleNumber,
        string puzzleType,
        int difficultyLevel,
        string title,
        string description,
        string configuration,
        string solution,
        int optimalMoves,
        int targetTimeSeconds,
        int basePoints)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Puzzle title is required", nameof(title));
        if (string.IsNullOrWhiteSpace(configuration))
            throw new ArgumentException("Puzzle configuration is required", nameof(configuration));
        if (difficultyLevel < 1 || difficultyLevel > 5)
            throw new ArgumentException("Difficulty level must be between 1 and 5", nameof(difficultyLevel));

        // The time of day is dropped, so the puzzle covers one whole calendar day from midnight of
        // puzzleDate. It starts unpublished.
        return new OperationsDaily
        {
            PuzzleDate = puzzleDate.Date,
            PuzzleNumber = puzzleNumber,
            PuzzleType = puzzleType,
            PuzzleCategory = DerivePuzzleCategory(puzzleType),
            DifficultyLevel = difficultyLevel,
            Title = title,
            Description = description,
            Configuration = configuration,
            Solution = solution,
            OptimalMoves = optimalMoves,
            TargetTimeSeconds = targetTimeSeconds,
            BasePoints = basePoints,
            IsActive = false,
            AvailableFrom = puzzleDate.Date,
            ExpiresAt = puzzleDate.Date.AddDays(1),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Publish puzzle for play
    /// </summary>
    public void Publish()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Record an attempt
    /// </summary>
    public void RecordAttempt(bool wasSuccessful, decimal? completionTimeSeconds = null)
    {
        TotalAttempts++;
        
        if (wasSuccessful)
        {
            // A success without a time raises SuccessfulCompletions but leaves the average
            // unchanged.
            SuccessfulCompletions++;
            
            if (completionTimeSeconds.HasValue)
            {
                // Running average calculation
                if (AverageCompletionTime.HasValue)
                {
                    // Incremental mean over timed successes: from an average of 60 over 2
                    // completions, a 90-second run gives (60*2+90)/3 = 70. SuccessfulCompletions
                    // also counts untimed successes, which skews the weight.
                    AverageCompletionTime = ((AverageCompletionTime.Value * (SuccessfulCompletions - 1)) + completionTimeSeconds.Value) / SuccessfulCompletions;
                }
                else
                {
                    // The first timed success sets the average directly.
                    AverageCompletionTime = completionTimeSeconds.Value;
                }
            }
        }
        
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Check if puzzle is available to play
    /// </summary>
    public bool IsAvailable()
    {
        var now = DateTime.UtcNow;
        // The window is half-open: available at midnight, gone exactly at the next midnight.
        return IsActive && now >= AvailableFrom && now < ExpiresAt;
    }

    /// <summary>
    /// Calculate success rate
    /// </summary>
    public decimal GetSuccessRate()
    {
        if (TotalAttempts == 0) return 0;
        // Returns a percentage: 3 successes out of 4 attempts gives 75.
        return ((decimal)SuccessfulCompletions / TotalAttempts) * 100;
    }

    /// <summary>
    /// Mark puzzle as deleted
    /// </summary>
    public void Delete()
    {
        DeletedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unpublish puzzle
    /// </summary>
    public void Unpublish()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Converts the persisted puzzle type string into a stable gameplay category.
    /// The fallback remains Switching to preserve backward compatibility with older rows.
    /// </summary>
    private static string DerivePuzzleCategory(string puzzleType)
    {
        // Parsing ignores case; an unknown or empty type falls back to Switching instead of
        // throwing.
        return Enum.TryParse<DailyPuzzleType>(puzzleType, ignoreCase: true, out var parsedType)
            ? parsedType.GetCategory().ToString()
            : Enums.PuzzleCategory.Switching.ToString();
    }

    public void SetTemplateReference(Guid templateId, int templateVersion)
    {
        TemplateId = templateId;
        TemplateVersion = templateVersion;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update puzzle configuration (for publishing from templates)
    /// </summary>
    public void UpdateConfiguration(
        string puzzleType,
        int difficultyLevel,
        string title,
        string description,
        string configuration,
        string solution,
        int optimalMoves,
        int targetTimeSeconds,
        int basePoints)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Puzzle title is required", nameof(title));
        if (string.IsNullOrWhiteSpace(configuration))
            throw new ArgumentException("Puzzle configuration is required", nameof(configuration));
        if (difficultyLevel < 1 || difficultyLevel > 5)
            throw new ArgumentException("Difficulty level must be between 1 and 5", nameof(difficultyLevel));

        // Only content changes here; date, number, availability window and statistics are kept.
        PuzzleType = puzzleType;
        // The category is derived again so it cannot drift from the type.
        PuzzleCategory = DerivePuzzleCategory(puzzleType);
        DifficultyLevel = difficultyLevel;
        Title = title;
        Description = description;
        Configuration = configuration;
        Solution = solution;
        OptimalMoves = optimalMoves;
        TargetTimeSeconds = targetTimeSeconds;
        BasePoints = basePoints;
        UpdatedAt = DateTime.UtcNow;
    }
}
