using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsGaming;

// Command to generate daily puzzle for a given date
public class GenerateDailyPuzzleCommand : ICommand<GenerateDailyPuzzleResult>
{
    /// <summary>
    /// Optional target date; it may be null.
    /// </summary>
    public DateTime? TargetDate { get; set; }
}
