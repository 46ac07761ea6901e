using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Trains;

/// <summary>
/// Maps the rolling stock's own <see cref="RollingStockType"/> vocabulary onto the shared
/// <see cref="TractionType"/> axis a train description's traction criteria are written in.
/// Used by <see cref="TrainDescriptionMatcher"/> to judge a description's <see cref="TractionType"/>
/// selector against a consist unit whose traction is modelled by its rolling stock type.
/// </summary>
public static class TractionTypeMapper
{
    /// <summary>
    /// Returns the <see cref="TractionType"/> a rolling stock type stands for.
    /// <para><see cref="RollingStockType.Locomotive"/> and
    /// <see cref="RollingStockType.MultipleUnit"/> are generic class-level values whose traction
    /// is unknown, so they map to <see cref="TractionType.Other"/>. Every other type maps to
    /// <see cref="TractionType.None"/>.</para>
    /// </summary>
    public static TractionType FromRollingStockType(RollingStockType type) => type switch
    {
        RollingStockType.SteamLocomotive => TractionType.Steam,
        RollingStockType.DieselLocomotive => TractionType.Diesel,
        RollingStockType.ElectricLocomotive => TractionType.Electric,
        RollingStockType.Trolley => TractionType.Electric,
        RollingStockType.ElectricUnit => TractionType.Electric,
        RollingStockType.Locomotive => TractionType.Other,
        RollingStockType.MultipleUnit => TractionType.Other,
        _ => TractionType.None,
    };
}
