namespace NorraTia.Domain.Enums;

/// <summary>
/// How a rule import payload is supplied.
/// </summary>
public enum RuleImportPayloadMode
{

}
