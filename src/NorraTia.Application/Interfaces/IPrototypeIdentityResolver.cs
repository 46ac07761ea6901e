/*
 * Declares resolving a request to a prototype id and upserting a scraped prototype; both can
 * return null.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

public interface IPrototypeIdentityResolver
{
    Task<Guid?> ResolveAsync(PrototypeResolveRequest request, CancellationToken ct = default);

    Task<Guid?> UpsertKnownPrototypeAsync(PrototypeEquipment scraped, CancellationToken ct = default);
}
