/*
 * Describes a movement intent resolved to concrete assets, source and destination groups, an
 * optional waybill and a resolution source. Properties are get-only and the constructor ends by
 * calling Validate, so an invalid combination throws ArgumentException before the instance is
 * returned. TransfersAssets decides which of the rules apply.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.ValueObjects.RailCommand;

public sealed record ResolvedMovementIntent
{
    public MovementIntent Intent { get; }

    /// <summary>
    /// Record equality compares this list by reference, so two instances with equal asset ids held
    /// in different lists are not equal.
    /// </summary>
    public IReadOnlyList<Guid> AssetIds { get; }

    public Guid FromGroupId { get; }

    public Guid ToGroupId { get; }

    public Guid? WaybillId { get; }

    public IntentResolutionSource Source { get; }

    public ResolvedMovementIntent(
        MovementIntent Intent,
        IReadOnlyList<Guid> AssetIds,
        Guid FromGroupId,
        Guid ToGroupId,
        Guid? WaybillId,
        IntentResolutionSource Source)
    {
        this.Intent = Intent;
        // A null list becomes an empty array, so Validate can read Count without a null check.
        this.AssetIds = AssetIds ?? Array.Empty<Guid>();
        this.FromGroupId = FromGroupId;
        this.ToGroupId = ToGroupId;
        this.WaybillId = WaybillId;
        this.Source = Source;
        Validate();
    }

    private void Validate()
    {
        bool transfers = TransfersAssets;

        // Non-transferring intents may not carry assets, with Terminate exempt. For example, Park
        // with one asset throws, but Terminate with one asset does not.
        if (!transfers && AssetIds.Count > 0 && Intent != MovementIntent.Terminate)
            throw new ArgumentException($"Intent {Intent} disallows AssetIds.", nameof(AssetIds));
        if (transfers && AssetIds.Count == 0)
            throw new ArgumentException($"Intent {Intent} requires at least one AssetId.", nameof(AssetIds));
        // Park must stay within one group, while transferring intents must move between two
        // different groups.
        if (Intent == MovementIntent.Park && FromGroupId != ToGroupId)
            throw new ArgumentException("Park requires FromGroupId == ToGroupId.", nameof(ToGroupId));
        if (transfers && FromGroupId == ToGroupId)
            throw new ArgumentException($"Intent {Intent} requires distinct From and To groups.", nameof(ToGroupId));
        if (WaybillId is not null && !transfers)
            throw new ArgumentException($"WaybillId is only valid on asset-transferring intents (got {Intent}).", nameof(WaybillId));
    }

    /// <summary>
    /// Only these four intents transfer assets; any other enum value falls to false.
    /// </summary>
    public bool TransfersAssets => Intent switch
    {
        MovementIntent.Deliver => true,
        MovementIntent.Ship => true,
        MovementIntent.Interchange => true,
        MovementIntent.Reposition => true,
        _ => false
    };
}
