using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

/// <summary>
/// Temporal commodity gate: whether a named commodity key was valid on a
/// railroad during a given era. Plan-first — a period-incorrect load is
/// REJECTED at plan time, not surfaced as a downstream rule failure.
/// </summary>
public interface ICommodityEraValidator
{
    /// <summary>
    /// Null when the commodity is acceptable for the era (known and valid then,
    /// or unknown to the catalog — unknown keys are deliberately fail-open so
    /// the hook never blocks a commodity it cannot identify); otherwise the
    /// human-readable rejection.
    /// </summary>
    Task<string?> ValidateAsync(string commodity, RailroadEra layoutEra, CancellationToken ct = default);
}
