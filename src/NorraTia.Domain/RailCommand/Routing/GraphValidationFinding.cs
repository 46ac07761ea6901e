namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>Ein einzelner Validierungsbefund - Hinweis in welchem Schritt/Element der Fehler liegt.</summary>
public sealed record GraphValidationFinding(
    GraphValidationCategory Category,
    GraphValidationSeverity Severity,
    Guid? NodeId,
    Guid? EdgeId,
    string Message);
