/*
 * Immutable record describing one readiness finding: severity, title, description and suggested
 * action.
 */
namespace NorraTia.Application.Services.RailCommand;

public sealed record CtcReadinessIssue(
    CtcReadinessSeverity Severity,
    string Title,
    string Description,
    string ActionHint);
