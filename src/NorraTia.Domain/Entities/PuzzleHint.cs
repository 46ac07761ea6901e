using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Available hints for progressive disclosure.
/// System generates 3-5 hints per puzzle that reveal increasingly detailed information.
/// </summary>
public class PuzzleHint : BaseEntity
{
    /// <summary>
    /// Gets the puzzle ID this hint belongs to.
    /// </summary>
    public Guid PuzzleId { get; private set; }

    /// <summary>
    /// Gets the puzzle this hint belongs to.
    /// </summary>
    public virtual OperationsDaily Puzzle { get; private set; } = null!;

    /// <summary>
    /// Gets the hint sequence number (1 = first, 2 = second, etc.).
    /// </summary>
    public int HintNumber { get; private set; }

    /// <summary>
    /// Gets the hint type (e.g., "General", "Specific", "Solution").
    /// </summary>
    public string HintType { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the hint text revealed to the player.
    /// </summary>
    public string HintText { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the point cost to reveal this hint.
    /// </summary>
    public int HintCost { get; private set; }

    /// <summary>
    /// Gets the car ID this hint reveals (for specific hints only).
    /// </summary>
    public string? RevealsCarId { get; private set; }

    /// <summary>
    /// Gets the track ID this hint reveals (for specific hints only).
    /// </summary>
    public string? RevealsTrackId { get; private set; }

    /// <summary>
    /// Gets the move number this hint reveals (for solution hints only).
    /// </summary>
    public int? RevealsMoveNumber { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private PuzzleHint() { }

    /// <summary>
    /// Creates a new general hint (nudges thinking without giving answers).
    /// </summary>
    public static PuzzleHint CreateGeneralHint(
        Guid puzzleId,
        int hintNumber,
        string hintText,
        int cost = 10)
    {
        // The 1 to 5 range is enforced in every factory, but nothing here stops two hints on one
        // puzzle from sharing a number.
        if (hintNumber < 1 || hintNumber > 5)
            throw new ArgumentException("Hint number must be between 1 and 5", nameof(hintNumber));

        // Blank or whitespace-only text is rejected so a player never pays for an empty hint.
        if (string.IsNullOrWhiteSpace(hintText))
            throw new ArgumentException("Hint text is required", nameof(hintText));

        // No Id is set here, unlike PushSubscription.Create, so the key is whatever BaseEntity or
        // the data store supplies. The cost is not checked for negatives at creation, only in
        // UpdateCost.
        return new PuzzleHint
        {
            PuzzleId = puzzleId,
            HintNumber = hintNumber,
            HintType = "General",
            HintText = hintText,
            HintCost = cost,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Creates a specific hint that reveals which train/track to move next.
    /// </summary>
    public static PuzzleHint CreateSpecificHint(
        Guid puzzleId,
        int hintNumber,
        string hintText,
        string? revealsCarId = null,
        string? revealsTrackId = null,
        int cost = 20)
    {
        if (hintNumber < 1 || hintNumber > 5)
            throw new ArgumentException("Hint number must be between 1 and 5", nameof(hintNumber));

        if (string.IsNullOrWhiteSpace(hintText))
            throw new ArgumentException("Hint text is required", nameof(hintText));

        // The car and track ids are both optional, so a specific hint may reveal neither, one, or
        // both.
        return new PuzzleHint
        {
            PuzzleId = puzzleId,
            HintNumber = hintNumber,
            HintType = "Specific",
            HintText = hintText,
            HintCost = cost,
            RevealsCarId = revealsCarId,
            RevealsTrackId = revealsTrackId,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Creates the solution-revealing hint (reveals next 2 moves).
    /// </summary>
    public static PuzzleHint CreateSolutionHint(
        Guid puzzleId,
        int hintNumber,
        string hintText,
        int revealsMoveNumber,
        int cost = 30)
    {
        if (hintNumber < 1 || hintNumber > 5)
            throw new ArgumentException("Hint number must be between 1 and 5", nameof(hintNumber));

        if (string.IsNullOrWhiteSpace(hintText))
            throw new ArgumentException("Hint text is required", nameof(hintText));

        // RevealsMoveNumber is stored as given, with no range check against the puzzle's move
        // count.
        return new PuzzleHint
        {
            PuzzleId = puzzleId,
            HintNumber = hintNumber,
            HintType = "Solution",
            HintText = hintText,
            HintCost = cost,
            RevealsMoveNumber = revealsMoveNumber,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates the hint text (for tuning).
    /// </summary>
    public void UpdateHintText(string newText)
    {
        if (string.IsNullOrWhiteSpace(newText))
            throw new ArgumentException("Hint text is required", nameof(newText));

        HintText = newText;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the hint cost (for balancing).
    /// </summary>
    public void UpdateCost(int newCost)
    {
        // Zero is allowed, making a hint free; only negative costs are rejected.
        if (newCost < 0)
            throw new ArgumentException("Hint cost cannot be negative", nameof(newCost));

        HintCost = newCost;
        UpdatedAt = DateTime.UtcNow;
    }
}
