using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.PanelPro;

/// <summary>
/// One rule of a signal mast's logic: the block it watches, the turnout it watches, and the mast
/// it protects the approach to. Rules are evaluated in <see cref="Priority"/> order; rules found
/// from the track layout are marked <see cref="IsAutoDiscovered"/>.
/// </summary>
public class SignalLogicRule : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public Guid SignalMastId { get; private set; }

    public Guid? WatchedTurnoutId { get; private set; }
    public Guid? WatchedBlockId { get; private set; }
    public Guid? DestinationSignalId { get; private set; }

    /// <summary>Further conditions as JSON; null when the rule has none.</summary>
    public string? ConditionsJson { get; private set; }
    public bool IsAutoDiscovered { get; private set; }
    public bool IsEnabled { get; private set; } = true;
    public int Priority { get; private set; }

    private SignalLogicRule() { } // EF Core

    public static SignalLogicRule Create(
        Guid organizationId,
        Guid layoutId,
        Guid signalMastId,
        Guid? watchedTurnoutId,
        Guid? watchedBlockId,
        Guid? destinationSignalId,
        bool isAutoDiscovered,
        int priority)
    {
        if (signalMastId == Guid.Empty)
            throw new ArgumentException("Signal mast ID is required", nameof(signalMastId));

        return new SignalLogicRule
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            SignalMastId = signalMastId,
            WatchedTurnoutId = watchedTurnoutId,
            WatchedBlockId = watchedBlockId,
            DestinationSignalId = destinationSignalId,
            IsAutoDiscovered = isAutoDiscovered,
            Priority = priority,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>Soft delete; deleting again changes nothing.</summary>
    public void Delete()
    {
        if (DeletedAt is not null)
            return;

        DeletedAt = DateTime.UtcNow;
    }
}
