/*
 * Reads active roles, optionally filtered by category and era, fetches a role by code, and creates
 * a custom role from a code, display name and category.
 */
using NorraTia.Domain.Entities.Roles;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

public interface IRoleService
{
    Task<IReadOnlyList<Role>> GetAllActiveAsync(RoleCategory? category = null, string? eraFilter = null, CancellationToken ct = default);

    Task<Role> GetByCodeAsync(string code, CancellationToken ct = default);

    Task<Role> CreateCustomAsync(string code, string displayName, RoleCategory category, string? description = null, CancellationToken ct = default);
}
