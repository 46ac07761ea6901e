namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// What a car load is described by.
/// </summary>
public enum CarLoadKind
{
    Commodity = 0
}
