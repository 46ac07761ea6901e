namespace NorraTia.Domain.Enums;

/// <summary>
/// Kind of source a rule import comes from.
/// </summary>
public enum RuleImportSourceKind
{

}
