using System;
using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a railroad puzzle template with difficulty-based progression.
/// Templates can be built-in (system) or user-submitted (requires review).
/// </summary>
public class PuzzleTemplate : BaseEntity
{
    /// <summary>
    /// URL-safe slug for this template (e.g., "horseshoe-curve")
    /// </summary>
    public string Slug { get; private set; } = string.Empty;

    /// <summary>
    /// Template version number (incremented on updates)
    /// </summary>
    public int Version { get; private set; } = 1;

    /// <summary>
    /// Puzzle template name (e.g., "Horseshoe Curve")
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Gameplay mechanic type (screw-coupling, block-signal, ladder-search)
    /// </summary>
    public string PuzzleType { get; private set; } = string.Empty;

    /// <summary>
    /// Categorization for UI/analytics (Switching, Mainline, Yard, Branch-Line, Rules-Judgment)
    /// </summary>
    public string PuzzleCategory { get; private set; } = "Switching";

    /// <summary>
    /// Player-facing description for this puzzle template
    /// </summary>
    public string Description { get; private set; } = string.Empty;

    /// <summary>
    /// Optional layout this template refers to
    /// </summary>
    public Guid? LayoutId { get; private set; }

    /// <summary>
    /// JSON layout data - track geometry, tank cars, locomotive position, etc.
    /// Example: {"tanks": 3, "locomotive": {"position": 10}, "hazmat": "corrosive", "segments": ["A", "B", "C"]}
    /// </summary>
    public string BaseLayoutJson { get; private set; } = string.Empty;

    /// <summary>
    /// Lowest supported difficulty level
    /// </summary>
    public int MinDifficulty { get; private set; } = 1;

    /// <summary>
    /// Highest supported difficulty level
    /// </summary>
    public int MaxDifficulty { get; private set; } = 5;

    /// <summary>
    /// JSON mapping difficulty level (1-5) to parameter multipliers
    /// Example: {"levels": {"1": {"parMovesMultiplier": 0.8}, "5": {"parMovesMultiplier": 2.0}}}
    /// </summary>
    public string? DifficultyModifiersJson { get; private set; }

    /// <summary>
    /// Base par moves for level 3 difficulty (medium)
    /// </summary>
    public int BaseParMoves { get; private set; }

    /// <summary>
    /// Base target time in seconds for level 3 difficulty
    /// </summary>
    public int BaseTargetTimeSeconds { get; private set; }

    /// <summary>
    /// Minimum legal moves to solve (from solvability check, null if unchecked)
    /// </summary>
    public int? MinimumMoves { get; private set; }

    /// <summary>
    /// Whether the solvability checker confirmed this template is solvable
    /// </summary>
    public bool IsSolvable { get; private set; }

    /// <summary>
    /// When the solvability check was last performed
    /// </summary>
    public DateTime? SolvabilityCheckedAt { get; private set; }

    /// <summary>
    /// Author name (player handle or team name)
    /// </summary>
    public string? Author { get; private set; }

    /// <summary>
    /// Source reference (book, website, competition name)
    /// </summary>
    public string? SourceReference { get; private set; }

    /// <summary>
    /// Built-in puzzle (system-provided, always approved)
    /// </summary>
    public bool IsBuiltIn { get; private set; }

    /// <summary>
    /// Whether this template has been approved for gameplay
    /// Built-in templates are always approved
    /// User-submitted templates require admin approval
    /// </summary>
    public bool IsApproved { get; private set; }

    /// <summary>
    /// When this template was approved (null if not approved)
    /// </summary>
    public DateTime? ApprovedAt { get; private set; }

    /// <summary>
    /// User ID who approved this template (null if not approved or auto-approved)
    /// </summary>
    public string? ApprovedBy { get; private set; }

    /// <summary>
    /// User who submitted this template (null if built-in)
    /// </summary>
    public Guid? SubmittedByUserId { get; private set; }

    /// <summary>
    /// Organization this template belongs to (null for super admin global content)
    /// </summary>
    public Guid? OrganizationId { get; private set; }

    /// <summary>
    /// Can this template be played?
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Total number of times this template has been played
    /// </summary>
    public int PlayCount { get; private set; }

    /// <summary>
    /// Average player rating (1.0 to 5.0, null if no ratings)
    /// </summary>
    public decimal? AverageRating { get; private set; }

    /// <summary>
    /// Total number of ratings received
    /// </summary>
    public int RatingCount { get; private set; }

    /// <summary>
    /// Preview thumbnail image URL
    /// </summary>
    public string? ThumbnailUrl { get; private set; }

    /// <summary>
    /// Searchable tags (comma-separated or JSON array)
    /// </summary>
    public string? Tags { get; private set; }

    // ========== SCENARIO-SPECIFIC FIELDS ==========

    /// <summary>
    /// Era code for scenario templates (STEAM, TRANSITION, MODERN, CURRENT)
    /// </summary>
    public string? EraCode { get; private set; }

    /// <summary>
    /// Episode tag (e.g., "S1E1") for scenario episodes
    /// </summary>
    public string? EpisodeTag { get; private set; }

    /// <summary>
    /// Historical date the scenario takes place (DateOnly semantics: DATE column)
    /// </summary>
    public DateTime? HistoricalDate { get; private set; }

    /// <summary>
    /// Estimated completion time in minutes
    /// </summary>
    public int? EstimatedMinutes { get; private set; }

    /// <summary>
    /// Number of scenes in this scenario
    /// </summary>
    public int? SceneCount { get; private set; }

    /// <summary>
    /// JSON array of technology unlocked by completing this scenario
    /// </summary>
    public string? TechnologyJson { get; private set; }

    /// <summary>
    /// JSON array of regulatory context for this scenario
    /// </summary>
    public string? RegulationsJson { get; private set; }

    // Navigation properties
    public virtual ApplicationUser? SubmittedByUser { get; private set; }
    public virtual Organization? Organization { get; private set; }
    /// <summary>
    /// EF Core needs a parameterless constructor; use the factory methods instead, so that each
    /// kind of template gets its approval and active flags set.
    /// </summary>
    private PuzzleTemplate() { } // For EF Core

    /// <summary>
    /// Create a built-in system template (always approved)
    /// </summary>
    public static PuzzleTemplate CreateBuiltIn(
        string slug,
        string name,
        string puzzleType,
        string puzzleCategory,
        string description,
        string baseLayoutJson,
        int baseParMoves,
        int baseTargetTimeSeconds,
        string? author = null,
        string? sourceReference = null,
        string? difficultyModifiersJson = null,
        string? tags = null)
    {
        // Built-in templates must have at least 1 par move and at least 30 seconds of target time.
        // These are the same floors that GetParMoves and GetTargetTime clamp to.
        ValidateInputs(name, baseLayoutJson, baseParMoves, baseTargetTimeSeconds);

        return new PuzzleTemplate
        {
            Slug = slug,
            Name = name,
            PuzzleType = puzzleType,
            PuzzleCategory = puzzleCategory,
            Description = description,
            BaseLayoutJson = baseLayoutJson,
            DifficultyModifiersJson = difficultyModifiersJson,
            BaseParMoves = baseParMoves,
            BaseTargetTimeSeconds = baseTargetTimeSeconds,
            Author = author,
            SourceReference = sourceReference,
            Tags = tags,
            IsBuiltIn = true,
            IsApproved = true,
            IsActive = true,
            ApprovedAt = DateTime.UtcNow,
            ApprovedBy = "System",
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Create a scenario template (always approved, era-based progression).
    /// Scenarios are self-contained episodes; Base* par/time fields default to 0
    /// since scenarios track their own progression via ScenarioProgress.
    /// </summary>
    public static PuzzleTemplate CreateScenario(
        string slug,
        string name,
        string puzzleType,
        string puzzleCategory,
        string description,
        string scenarioJson,
        string eraCode,
        int estimatedMinutes,
        int sceneCount,
        string? episodeTag = null,
        DateTime? historicalDate = null,
        string? technologyJson = null,
        string? regulationsJson = null,
        string? author = null,
        string? tags = null)
    {
        // Scenarios skip ValidateInputs. BaseParMoves is 0 and the name is not checked, so the
        // user-template rules do not apply here.
        if (string.IsNullOrWhiteSpace(scenarioJson))
            throw new ArgumentException("Scenario JSON is required", nameof(scenarioJson));
        if (string.IsNullOrWhiteSpace(eraCode))
            throw new ArgumentException("Era code is required for scenario templates", nameof(eraCode));

        // The era is compared case-insensitively and stored upper-cased, so "steam" is saved as
        // "STEAM". UpdateEraMetadata repeats this list, and the two must be kept in sync.
        var validEras = new[] { "STEAM", "TRANSITION", "MODERN", "CURRENT" };
        if (!validEras.Contains(eraCode.ToUpperInvariant()))
            throw new ArgumentException($"Invalid era code '{eraCode}'. Must be one of: {string.Join(", ", validEras)}", nameof(eraCode));

        // This check bounds the time conversion below. Example: 45 minutes becomes a
        // BaseTargetTimeSeconds of 2700.
        if (estimatedMinutes < 1)
            throw new ArgumentException("Estimated minutes must be at least 1", nameof(estimatedMinutes));
        if (sceneCount < 1)
            throw new ArgumentException("Scene count must be at least 1", nameof(sceneCount));

        return new PuzzleTemplate
        {
            Slug = slug,
            Name = name,
            PuzzleType = puzzleType,
            PuzzleCategory = puzzleCategory,
            Description = description,
            BaseLayoutJson = scenarioJson,
            BaseParMoves = 0, // scenarios self-organize through scene structure
            BaseTargetTimeSeconds = estimatedMinutes * 60, // convert minutes → seconds
            Author = author,
            Tags = tags,
            EraCode = eraCode.ToUpperInvariant(),
            EpisodeTag = episodeTag,
            HistoricalDate = historicalDate,
            EstimatedMinutes = estimatedMinutes,
            SceneCount = sceneCount,
            TechnologyJson = technologyJson,
            RegulationsJson = regulationsJson,
            IsBuiltIn = true,
            IsApproved = true,
            IsActive = true,
            IsSolvable = true,
            ApprovedAt = DateTime.UtcNow,
            ApprovedBy = "System",
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Create a user-submitted template (requires approval)
    /// </summary>
    public static PuzzleTemplate CreateUserSubmitted(
        string slug,
        string name,
        string puzzleType,
        string puzzleCategory,
        string description,
        string baseLayoutJson,
        int baseParMoves,
        int baseTargetTimeSeconds,
        Guid submittedByUserId,
        Guid? organizationId = null,
        string? author = null,
        string? difficultyModifiersJson = null,
        string? tags = null)
    {
        ValidateInputs(name, baseLayoutJson, baseParMoves, baseTargetTimeSeconds);

        // User-submitted templates start neither approved nor active. IsSolvable stays false until
        // RecordSolvabilityCheck runs.
        return new PuzzleTemplate
        {
            Slug = slug,
            Name = name,
            PuzzleType = puzzleType,
            PuzzleCategory = puzzleCategory,
            Description = description,
            BaseLayoutJson = baseLayoutJson,
            DifficultyModifiersJson = difficultyModifiersJson,
            BaseParMoves = baseParMoves,
            BaseTargetTimeSeconds = baseTargetTimeSeconds,
            Author = author,
            Tags = tags,
            IsBuiltIn = false,
            IsApproved = false, // Requires admin approval
            IsActive = false,   // Cannot play until approved
            SubmittedByUserId = submittedByUserId,
            OrganizationId = organizationId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Update template layout and parameters (increments version)
    /// Resets solvability check since layout changed
    /// </summary>
    public void UpdateLayout(
        string baseLayoutJson,
        string? name = null,
        string? description = null,
        int? baseParMoves = null,
        int? baseTargetTimeSeconds = null,
        string? difficultyModifiersJson = null,
        string? tags = null)
    {
        if (string.IsNullOrWhiteSpace(baseLayoutJson))
            throw new ArgumentException("Base layout JSON is required", nameof(baseLayoutJson));

        // The version is bumped before any field changes. Every call counts as a new version, even
        // if the layout is unchanged.
        Version++;
        BaseLayoutJson = baseLayoutJson;

        // A null argument means "keep the current value". Passing an empty string, by contrast,
        // overwrites the value.
        if (name != null) Name = name;
        if (description != null) Description = description;
        if (baseParMoves.HasValue) BaseParMoves = baseParMoves.Value;
        if (baseTargetTimeSeconds.HasValue) BaseTargetTimeSeconds = baseTargetTimeSeconds.Value;
        if (difficultyModifiersJson != null) DifficultyModifiersJson = difficultyModifiersJson;
        if (tags != null) Tags = tags;

        // Reset solvability check (needs re-verification after layout change)
        IsSolvable = false;
        SolvabilityCheckedAt = null;
        MinimumMoves = null;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Approve template for gameplay
    /// </summary>
    public void Approve(string approvedBy)
    {
        // Approve does not set IsActive. Activate must be called separately before the template is
        // playable.
        IsApproved = true;
        ApprovedAt = DateTime.UtcNow;
        ApprovedBy = approvedBy;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reject template (admin decision)
    /// </summary>
    public void Reject()
    {
        // Rejection also deactivates the template and clears the approval audit fields, so a
        // rejected template cannot stay playable.
        IsApproved = false;
        IsActive = false;
        ApprovedAt = null;
        ApprovedBy = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Activate template (make playable)
    /// Only approved templates can be activated
    /// </summary>
    public void Activate()
    {
        // Only the approval flag is checked. Solvability and IsBuiltIn play no part in whether a
        // template can be activated.
        if (!IsApproved)
            throw new InvalidOperationException("Cannot activate an unapproved template");

        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deactivate template (remove from play but keep in database)
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update era-specific metadata for scenario templates
    /// </summary>
    public void UpdateEraMetadata(
        string? eraCode = null,
        string? episodeTag = null,
        DateTime? historicalDate = null,
        int? estimatedMinutes = null,
        int? sceneCount = null,
        string? technologyJson = null,
        string? regulationsJson = null)
    {
        // A non-null era is validated even when this is called on a template that is not a
        // scenario. Setting one makes IsScenarioTemplate true.
        if (eraCode != null)
        {
            var validEras = new[] { "STEAM", "TRANSITION", "MODERN", "CURRENT" };
            var upperEra = eraCode.ToUpperInvariant();
            if (!validEras.Contains(upperEra))
                throw new ArgumentException($"Invalid era code '{eraCode}'", nameof(eraCode));
            EraCode = upperEra;
        }

        if (episodeTag != null) EpisodeTag = episodeTag;
        // The estimated-minutes and scene-count values are not range-checked here, unlike in
        // CreateScenario. BaseTargetTimeSeconds is not recomputed either.
        if (historicalDate.HasValue) HistoricalDate = historicalDate.Value;
        if (estimatedMinutes.HasValue) EstimatedMinutes = estimatedMinutes.Value;
        if (sceneCount.HasValue) SceneCount = sceneCount.Value;
        if (technologyJson != null) TechnologyJson = technologyJson;
        if (regulationsJson != null) RegulationsJson = regulationsJson;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Whether this template contains embedded scenario scenes
    /// </summary>
    public bool IsScenarioTemplate => EraCode != null;

    /// <summary>
    /// Record solvability check result
    /// </summary>
    public void RecordSolvabilityCheck(bool isSolvable, int? minimumMoves)
    {
        // minimumMoves is stored as given even when isSolvable is false.
        IsSolvable = isSolvable;
        MinimumMoves = minimumMoves;
        SolvabilityCheckedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increment play counter
    /// </summary>
    public void IncrementPlayCount()
    {
        PlayCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Record a player rating (1-5 stars)
    /// </summary>
    public void RecordRating(decimal rating)
    {
        // Fractional ratings within 1 to 5 are accepted, for example 3.5.
        if (rating < 1 || rating > 5)
            throw new ArgumentException("Rating must be between 1 and 5", nameof(rating));

        // The previous sum is rebuilt from the stored average and count. Example: an average of
        // 4.0 over 2 ratings plus a new 5 gives (8+5)/3 ≈ 4.333. Rounding in the stored decimal
        // carries forward into later averages.
        if (AverageRating.HasValue)
        {
            var currentSum = AverageRating.Value * RatingCount;
            var newSum = currentSum + rating;
            var newCount = RatingCount + 1;
            AverageRating = newSum / newCount;
        }
        else
        {
            AverageRating = rating;
        }

        RatingCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Get par moves for a specific difficulty level (1-5)
    /// Uses multiplier from DifficultyModifiersJson
    /// </summary>
    public int GetParMoves(int difficultyLevel)
    {
        // Example: BaseParMoves 10 with a multiplier of 0.8 gives 8. A missing level or key uses
        // 1.0. Math.Round uses banker's rounding, so 2.5 becomes 2. The result never drops below
        // 1.
        var multiplier = GetModifierValue(difficultyLevel, "parMovesMultiplier", 1.0m);
        return Math.Max(1, (int)Math.Round(BaseParMoves * multiplier));
    }

    /// <summary>
    /// Get target time for a specific difficulty level (1-5)
    /// Uses multiplier from DifficultyModifiersJson
    /// </summary>
    public int GetTargetTime(int difficultyLevel)
    {
        var multiplier = GetModifierValue(difficultyLevel, "targetTimeMultiplier", 1.0m);
        // The result never drops below 30 seconds. Example: 60 seconds with a multiplier of 0.4
        // gives 24, which is raised to 30.
        return Math.Max(30, (int)Math.Round(BaseTargetTimeSeconds * multiplier));
    }

    /// <summary>
    /// Get player-facing description for a difficulty level
    /// Falls back to Description if not specified in modifiers
    /// </summary>
    public string GetDescription(int difficultyLevel)
    {
        if (string.IsNullOrWhiteSpace(DifficultyModifiersJson))
            return Description;

        // Any failure, including invalid JSON or a wrong value kind, falls back to Description.
        // The JSON is re-parsed on every call.
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(DifficultyModifiersJson);
            if (json.RootElement.TryGetProperty("levels", out var levels))
            {
                // Level keys are looked up as strings, so a key like "01" does not match level 1.
                if (levels.TryGetProperty(difficultyLevel.ToString(), out var level))
                {
                    if (level.TryGetProperty("description", out var desc))
                        return desc.GetString() ?? Description;
                }
            }
        }
        catch
        {
            // Invalid JSON, return default description
        }

        return Description;
    }

    /// <summary>
    /// Get modifier value from DifficultyModifiersJson, returns default if not found
    /// </summary>
    private decimal GetModifierValue(int difficultyLevel, string propertyName, decimal defaultValue)
    {
        if (string.IsNullOrWhiteSpace(DifficultyModifiersJson))
            return defaultValue;

        // Parse errors and GetDecimal errors (for example a string value) are swallowed and the
        // default is returned, so malformed modifiers silently mean no scaling.
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(DifficultyModifiersJson);
            if (json.RootElement.TryGetProperty("levels", out var levels))
            {
                if (levels.TryGetProperty(difficultyLevel.ToString(), out var level))
                {
                    if (level.TryGetProperty(propertyName, out var value))
                        return value.GetDecimal();
                }
            }
        }
        catch
        {
            // Invalid JSON, return default
        }

        return defaultValue;
    }

    /// <summary>
    /// Slug, puzzle type and category are not validated here.
    /// </summary>
    private static void ValidateInputs(string name, string baseLayoutJson, 
        int baseParMoves, int baseTargetTimeSeconds)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Template name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(baseLayoutJson))
            throw new ArgumentException("Base layout JSON is required", nameof(baseLayoutJson));
        if (baseParMoves < 1)
            throw new ArgumentException("Base par moves must be at least 1", nameof(baseParMoves));
        if (baseTargetTimeSeconds < 30)
            throw new ArgumentException("Base target time must be at least 30 seconds", nameof(baseTargetTimeSeconds));
    }
}
