namespace NorraTia.Application.Rules.Resolution;

/// <summary>
/// How actions from several matching scopes are combined into one.
/// </summary>
public enum ActionCompositionPolicy
{
    /// <summary>
    /// Custom = 99 leaves a gap, so new built-in policies can take 6 to 98 without moving it.
    /// </summary>
    Min = 0,
    Max = 1,
    Or = 2,
    And = 3,
    MostSpecific = 4,
    AllFire = 5,
    Custom = 99
}
