namespace NorraTia.Domain.Enums;

/// <summary>
/// Bucket a rule falls in when diffing two rule sets.
/// </summary>
public enum RuleDiffBucket
{
    KeepActive = 0,
    Supersede = 1,
    Retire = 2,
    Add = 3
}
