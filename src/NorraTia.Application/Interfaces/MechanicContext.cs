using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// What the mechanic need to know about the shop before he give his diagnosis.
/// </summary>
public record MechanicContext
{
    /// <summary>
    /// The layout's ID.
    /// </summary>
    public Guid LayoutId { get; init; } = Guid.Empty;

    /// <summary>
    /// The railroad era the mechanic work in.
    /// </summary>
    public RailroadEra Era { get; init; } = RailroadEra.Era1990s;

    /// <summary>
    /// The current game time.
    /// </summary>
    public DateTime GameTime { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// The name of the shop.
    /// </summary>
    public string ShopName { get; init; } = string.Empty;

    /// <summary>
    /// The locomotives in the shop for service.
    /// </summary>
    public List<LocomotiveForService> Locomotives { get; init; } = new();

    /// <summary>
    /// The parts on hand in the shop.
    /// </summary>
    public List<string> AvailableParts { get; init; } = new();
}
