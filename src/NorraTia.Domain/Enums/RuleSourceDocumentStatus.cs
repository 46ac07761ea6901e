namespace NorraTia.Domain.Enums;

/// <summary>
/// Lifecycle status of a rule source document.
/// </summary>
public enum RuleSourceDocumentStatus
{
    Discovered = 0,
    Retrieved = 1,
    Imported = 2,
    Failed = 3,
    Superseded = 4
}
