using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to submit a player's result in a challenge.
/// When both players have submitted, the challenge is scored and a winner determined.
/// </summary>
public class SubmitChallengeResultCommand : ICommand<SubmitChallengeResultResult>
{
    public Guid ChallengeId { get; set; }
    public int CorrectCount { get; set; }
    public int Score { get; set; }
    public int TimeMs { get; set; }
}

/// <summary>
/// YouWon and the two scores are nullable so they can stay empty until the challenge is complete
/// and scored.
/// </summary>
public class SubmitChallengeResultResult
{
    public bool Success { get; set; }
    public bool IsComplete { get; set; }
    public bool? YouWon { get; set; }
    public bool IsDraw { get; set; }
    public int? YourScore { get; set; }
    public int? OpponentScore { get; set; }
    public int XpEarned { get; set; }
    public string? ErrorMessage { get; set; }
}
