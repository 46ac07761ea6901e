using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Command to complete a daily puzzle attempt
/// </summary>
public class CompletePuzzleAttemptCommand : ICommand<CompletePuzzleAttemptResult>
{
    /// <summary>
    /// Puzzle attempt ID
    /// </summary>
    public Guid AttemptId { get; set; }
    
    /// <summary>
    /// Whether the puzzle was solved successfully
    /// </summary>
    public bool WasSuccessful { get; set; }
    
    /// <summary>
    /// Number of moves taken
    /// </summary>
    public int MovesTaken { get; set; }
    
    /// <summary>
    /// User's solution attempt
    /// </summary>
    public string? UserSolution { get; set; }
}
