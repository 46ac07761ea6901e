using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Shop availability per shop yard for the Dispatch Board's shop-status strip.
/// </summary>
public record GetShopStatusQuery : IQuery<Result<IReadOnlyList<ShopStatusDto>>>
{
    /// <summary>
    /// Lookback window (days) for the underlying events query. Clamps "CarsAtShop" so a
    /// quiet MOW yard doesn't accumulate stale car attribution. Default 30 days.
    /// </summary>
    public int WindowDays { get; init; } = 30;
}
