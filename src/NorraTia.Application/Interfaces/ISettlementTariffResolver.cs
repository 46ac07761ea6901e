using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public interface ISettlementTariffResolver
{
    /// <summary>
    /// The result may be null. carType and tenantId are both nullable.
    /// </summary>
    Task<SettlementTariff?> ResolveAsync(
        string eraCode,
        SettlementCategory category,
        string? carType,
        Guid? tenantId,
        CancellationToken ct = default);

    /// <summary>
    /// Distinct tariff categories active for <paramref name="eraCode"/> and <paramref name="tenantId"/> after
    /// tenant/platform precedence — same basis as <see cref="ResolveAsync"/> for non-car rows.
    /// </summary>
    Task<IReadOnlyList<SettlementCategory>> ActiveCategoriesAsync(
        string eraCode,
        Guid? tenantId,
        CancellationToken ct = default);
}
