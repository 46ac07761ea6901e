namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>
/// Vollstaendiger Validierungsbericht mit allen Befunden.
/// </summary>
public sealed record GraphValidationReport(IReadOnlyList<GraphValidationFinding> Findings)
{
    public static GraphValidationReport Empty { get; } = new([]);

    /// <summary>Nur <see cref="GraphValidationSeverity.Error"/> macht die Topologie ungueltig; Warnungen nicht.</summary>
    public bool IsValid => Findings.All(static f => f.Severity != GraphValidationSeverity.Error);

    /// <summary>
    /// Severities other than Error and Warning are counted by neither property.
    /// </summary>
    public int ErrorCount => Findings.Count(static f => f.Severity == GraphValidationSeverity.Error);

    public int WarningCount => Findings.Count(static f => f.Severity == GraphValidationSeverity.Warning);
}
