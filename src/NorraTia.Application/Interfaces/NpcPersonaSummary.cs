using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// An NPC as listed for the player to pick from.
/// </summary>
public record NpcPersonaSummary
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public NpcRole Role { get; init; }
    public bool IsAvailable { get; init; }
}
