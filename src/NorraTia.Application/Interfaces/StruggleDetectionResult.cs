/*
 * Holds the outcome of a struggle check: a flag, the chosen intervention and message, the trigger
 * patterns and scores behind it, concepts to review, and the ShouldTriggerConductorCarl flag.
 */
namespace NorraTia.Application.Interfaces;

public class StruggleDetectionResult
{
    public bool IsStruggling { get; set; }
    public StruggleInterventionType InterventionType { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<string> TriggerPatterns { get; set; } = new();
    public string? Context { get; set; }
    public decimal Severity { get; set; }
    public decimal FrustrationScore { get; set; }
    public decimal RecentAccuracy { get; set; }
    public int ConsecutiveWrong { get; set; }
    public List<string> SuggestedReviewConcepts { get; set; } = new();
    public bool ShouldTriggerConductorCarl { get; set; }

    /// <summary>
    /// Builds the negative case. Only IsStruggling, InterventionType and Severity are set
    /// explicitly. The lists start empty, Message is empty, and the other numbers and flags keep
    /// their defaults of zero, false or null.
    /// </summary>
    public static StruggleDetectionResult NoStruggle()
    {
        return new StruggleDetectionResult
        {
            IsStruggling = false,
            InterventionType = StruggleInterventionType.None,
            Severity = 0
        };
    }
}
