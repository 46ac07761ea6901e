using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Command to start a puzzle attempt
/// </summary>
public class StartPuzzleAttemptCommand : ICommand<StartPuzzleAttemptResult>
{
    public Guid PuzzleId { get; set; }
}

/// <summary>
/// Result of starting a puzzle attempt
/// </summary>
public class StartPuzzleAttemptResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Only meaningful when Success is true.
    /// </summary>
    public Guid AttemptId { get; set; }
    public DateTime StartedAt { get; set; }
    public int CurrentStreak { get; set; }
    public string? ErrorMessage { get; set; }
}
