using System.Collections.Generic;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Dispatcher / Shop-status role: per-shop bad-order throughput and availability — the open
/// queue in and the repairs completed out. <c>WindowDays</c> is the lookback for completed
/// repairs; zero or less means 30 days.
/// </summary>
public record GetShopStatusQuery : IQuery<Result<IReadOnlyList<ShopStatusDto>>>
{
    /// <summary>
    /// Days of completed repairs to count; zero or negative falls back to 30. Open bad orders are
    /// counted regardless of age.
    /// </summary>
    public int WindowDays { get; init; }
}
