/*
 * Immutable result records for a patrol: a report with counts, per-location findings and a
 * narrative, plus a description of a support tool tied to an NPC role.
 */
namespace NorraTia.Application.Interfaces;

public record PatrolReport
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string PatrolArea { get; init; } = string.Empty;
    public int LocationsChecked { get; init; }
    public int IssuesFound { get; init; }
    public List<PatrolFinding> Findings { get; init; } = new();
    public string NarrativeSummary { get; init; } = string.Empty;
    public int CreditsCharged { get; init; }

    /// <summary>
    /// Builds a failed report holding only the message; counts stay 0 and lists and strings keep
    /// their empty defaults.
    /// </summary>
    public static PatrolReport Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}

public record PatrolFinding
{
    public string Location { get; init; } = string.Empty;
    public string Finding { get; init; } = string.Empty;
    public string ActionTaken { get; init; } = string.Empty;
    public bool RequiresFollowUp { get; init; }
}

public record SupportTool
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public Domain.Enums.NpcRole ForRole { get; init; }
    public bool AvailableInEra { get; init; } = true;
}
