namespace NorraTia.Application.Interfaces;

/// <summary>
/// Resolves a free-text museum name (+ optional city/state/country from a
/// Target Registry Excel row) to an OrganizationId. If no exact match is found
/// a stub Organization is created. Cross-context by design: same rationale as
/// IMuseumAccessGuard — both Identity (Organization) and Collection (Collection.OrganizationId)
/// must be traversed.
/// </summary>
public interface IMuseumLinkResolver
{
    /// <summary>
    /// The return stays nullable even though a stub is created when no exact match exists, so
    /// callers must still handle a missing id.
    /// </summary>
    Task<Guid?> ResolveOrCreateMuseumAsync(
        string museumName,
        string? city,
        string? state,
        string? country,
        CancellationToken ct = default);
}
