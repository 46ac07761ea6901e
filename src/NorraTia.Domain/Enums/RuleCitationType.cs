namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of a rule citation.
/// </summary>
public enum RuleCitationType
{
    Unknown = 0
}
