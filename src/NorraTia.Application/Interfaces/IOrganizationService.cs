using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Organizations;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Organization settings and member management, scoped by organization id.
/// </summary>
public interface IOrganizationService
{
    /// <summary>
    /// Get the resolved org settings for one organization as a curated DTO
    /// of org-facing configuration, never the raw entity.
    /// </summary>
    Task<OrganizationDto?> GetOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a new organization.
    /// </summary>
    Task<Result<OrganizationDto>> CreateOrganizationAsync(
        string name,
        string? description = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Null arguments leave the matching field unchanged, so only the fields passed are updated.
    /// </summary>
    Task<Result> UpdateOrganizationAsync(
        Guid organizationId,
        string? name = null,
        string? description = null,
        bool? isPublic = null,
        CancellationToken cancellationToken = default);

    // Member management within an organization

    /// <summary>Get all members of an organization with their roles and basic info</summary>
    Task<List<OrganizationMemberDto>> GetMembersAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The member is identified by email, and the role defaults to Inspector when none is given.
    /// </summary>
    Task<Result> AddMemberAsync(
        Guid organizationId,
        string email,
        OrganizationRole role = OrganizationRole.Inspector,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Failures come back through Result rather than as exceptions.
    /// </summary>
    Task<Result> UpdateMemberRoleAsync(
        Guid organizationId,
        Guid memberId,
        OrganizationRole newRole,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the member from this organization only, as memberId is scoped by organizationId.
    /// </summary>
    Task<Result> RemoveMemberAsync(
        Guid organizationId,
        Guid memberId,
        CancellationToken cancellationToken = default);
}
