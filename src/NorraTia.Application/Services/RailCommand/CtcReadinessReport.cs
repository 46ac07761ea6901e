namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Structured readiness report for the CTC panel (Row + Schematic + Map View).
/// Tells users exactly what data they need to add in the Track Editor.
/// </summary>
public sealed record CtcReadinessReport(
    bool IsReady,
    int Score,
    List<CtcReadinessIssue> Issues);

/// <summary>
/// ActionHref is a short key such as "editor-signals" for the client to map to an editor view; it
/// may be null.
/// </summary>
public sealed record CtcReadinessIssue(
    CtcReadinessSeverity Severity,
    string Title,
    string Message,
    string? ActionHref);

/// <summary>
/// Only Blocker affects readiness directly; Warning costs 5 points each and Info has no effect on
/// the score.
/// </summary>
public enum CtcReadinessSeverity
{
    /// <summary>Must fix — CTC panel cannot work at all</summary>
    Blocker,
    /// <summary>Should fix — CTC panel will look bad without this</summary>
    Warning,
    /// <summary>Nice to have — improves the experience for production layouts</summary>
    Info,
}
