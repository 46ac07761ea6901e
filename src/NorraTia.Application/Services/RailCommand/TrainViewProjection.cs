/*
 * Turns a TrainState into a TrainView: units are sorted by Position, then each is joined by its
 * UnitId to optional roster data and optional group membership. Neither lookup has to contain
 * every unit.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.RailCommand.Trains;

namespace NorraTia.Application.Services.RailCommand;

public static class TrainViewProjection
{
    public sealed record RosterUnit(
        RollingStockType Type,
        int? LengthMm,
        int? WeightKg);

    /// <summary>
    /// Shared empty set given to each unit that has no entry in groupsByAsset, so GroupIds is never
    /// null for those units.
    /// </summary>
    private static readonly IReadOnlySet<Guid> NoGroups =
        new HashSet<Guid>();

    public static TrainView Project(
        TrainState train,
        IReadOnlyDictionary<Guid, RosterUnit> rosterById,
        IReadOnlyDictionary<Guid, IReadOnlySet<Guid>> groupsByAsset)
    {
        ArgumentNullException.ThrowIfNull(train);
        ArgumentNullException.ThrowIfNull(rosterById);
        ArgumentNullException.ThrowIfNull(groupsByAsset);

        var units = train.Units
            .OrderBy(static u => u.Position)
            .Select(u =>
            {
                // A missing roster entry leaves roster null. TractionType then falls back to the
                // enum default, and LengthMm and WeightKg stay null instead of throwing.
                rosterById.TryGetValue(u.UnitId, out var roster);

                return new TrainViewUnit
                {
                    RollingStockId = u.UnitId,
                    TractionType = roster is null
                        ? default
                        : TractionTypeMapper.FromRollingStockType(roster.Type),
                    IsLocomotive = u.IsLocomotive,
                    LengthMm = roster?.LengthMm,
                    WeightKg = roster?.WeightKg,
                    GroupIds = groupsByAsset.TryGetValue(u.UnitId, out var groups)
                        ? groups
                        : NoGroups
                };
            })
            .ToList();

        return new TrainView { Units = units };
    }
}
