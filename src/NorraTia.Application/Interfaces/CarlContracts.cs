namespace NorraTia.Application.Interfaces;

/// <summary>
/// Request sent to Carl when an answer is correct or wrong.
/// </summary>
public class CarlGuidanceRequest
{
    public string QuestionText { get; set; } = string.Empty;
    public string UserAnswer { get; set; } = string.Empty;
    public string CorrectAnswer { get; set; } = string.Empty;
    /// <summary>
    /// Counts from 1, so the first try is 1, not 0.
    /// </summary>
    public int AttemptNumber { get; set; } = 1;
    public bool IsCorrect { get; set; }
    /// <summary>
    /// These codes are optional and left null when the question has no module, certification or
    /// topic.
    /// </summary>
    public string? ModuleCode { get; set; }
    public string? CertificationCode { get; set; }
    public string? TopicArea { get; set; }
}

/// <summary>
/// Response from Carl containing guidance.
/// </summary>
public class CarlResponse
{
    public string Message { get; set; } = string.Empty;
    public bool ShowHintButton { get; set; }
    public bool ShowAnswerButton { get; set; }
    public string? Encouragement { get; set; }
    public string? BonusFact { get; set; }
    /// <summary>
    /// Defaults to 0 when no token count is reported.
    /// </summary>
    public int TokensUsed { get; set; }
}
