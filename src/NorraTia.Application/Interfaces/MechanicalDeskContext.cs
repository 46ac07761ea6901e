using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Context for the mechanical officer, including reported defects and shop queue.
/// </summary>
public record MechanicalDeskContext
{
    public Guid LayoutId { get; init; }
    public string ShopName { get; init; } = string.Empty;
    public RailroadEra Era { get; init; }
    public DateTime GameTime { get; init; }
    /// <summary>
    /// Defaults to four shop slots when no capacity is given.
    /// </summary>
    public int ShopCapacity { get; init; } = 4;
    /// <summary>
    /// Both lists start empty, so a context built without them can be iterated safely.
    /// </summary>
    public List<DefectReport> ReportedDefects { get; init; } = new();
    public List<ShopQueueItem> ShopQueue { get; init; } = new();
}
