namespace NorraTia.Domain.Enums;

/// <summary>
/// Bucket a rule falls in when diffing two rule sets.
/// </summary>
public enum RuleDiffBucket
{
    KeepActive = 0,
    Supersede = 1,
    Retire = 2,
    Add = 3,
    Added = 4,
    Modified = 5,
    Removed = 6,
    Renumbered = 7,
    Unchanged = 8
}
