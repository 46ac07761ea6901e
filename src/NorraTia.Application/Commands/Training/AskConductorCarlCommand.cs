using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Command to get adaptive hints and encouragement from Conductor Carl
/// </summary>
public class AskConductorCarlCommand : ICommand<AskConductorCarlResult>
{
    /// <summary>
    /// Type of request: "Guidance" (hints), "ModuleHint" (contextual help), "Encouragement" (general support)
    /// </summary>
    public string RequestType { get; set; } = "Guidance";
    
    /// <summary>
    /// Question text (for Guidance requests)
    /// </summary>
    public string? QuestionText { get; set; }
    
    /// <summary>
    /// User's answer (for Guidance requests)
    /// </summary>
    public string? UserAnswer { get; set; }
    
    /// <summary>
    /// Correct answer (for Guidance requests)
    /// </summary>
    public string? CorrectAnswer { get; set; }
    
    /// <summary>
    /// True if the answer was correct
    /// </summary>
    public bool IsCorrect { get; set; }
    
    /// <summary>
    /// Attempt number (for Guidance requests)
    /// </summary>
    public int AttemptNumber { get; set; } = 1;
    
    /// <summary>
    /// Module ID (for ModuleHint requests)
    /// </summary>
    public Guid? ModuleId { get; set; }
    
    /// <summary>
    /// User's question (for ModuleHint requests)
    /// </summary>
    public string? Question { get; set; }
    
    /// <summary>
    /// Module code (for Guidance requests)
    /// </summary>
    public string? ModuleCode { get; set; }
    
    /// <summary>
    /// Certification code (for Guidance requests)
    /// </summary>
    public string? CertificationCode { get; set; }
    
    /// <summary>
    /// Topic area (for Guidance requests)
    /// </summary>
    public string? TopicArea { get; set; }
}

/// <summary>
/// Result from Conductor Carl
/// </summary>
public class AskConductorCarlResult
{
    /// <summary>
    /// Success is false whenever ErrorMessage is set. On failure Message stays empty and TokensUsed
    /// stays 0.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Carl's message (hint, guidance, or encouragement)
    /// </summary>
    public string Message { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether to show hint button
    /// </summary>
    public bool ShowHintButton { get; set; }
    
    /// <summary>
    /// Whether to show answer reveal button
    /// </summary>
    public bool ShowAnswerButton { get; set; }
    
    /// <summary>
    /// Encouragement message
    /// </summary>
    public string? Encouragement { get; set; }
    
    /// <summary>
    /// Bonus fact
    /// </summary>
    public string? BonusFact { get; set; }
    
    /// <summary>
    /// Tokens used for this request
    /// </summary>
    public int TokensUsed { get; set; }
}
