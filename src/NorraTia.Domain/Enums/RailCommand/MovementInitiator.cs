namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Who or what initiated a car movement.
/// </summary>
public enum MovementInitiator
{
    Unknown = 0,
    Manual = 1,
    Derived = 2,
    BlockShuffle = 3
}
