namespace NorraTia.Domain.Enums;

/// <summary>
/// Severity of a rule import validation finding.
/// </summary>
public enum RuleImportValidationSeverity
{
    Error,
    Warning
}
