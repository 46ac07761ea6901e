namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// How strictly safety rules are enforced.
/// </summary>
public enum SafetyFidelityLevel
{
    Standard = 0
}
