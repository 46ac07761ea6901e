using NorraTia.SharedKernel;
using NorraTia.Application.DTOs.Organizations;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Organizations;

/// <summary>
/// Query to get all organizations (Super Admin only).
/// </summary>
public class GetAllOrganizationsQuery : IQuery<List<OrganizationAdminDto>>
{
    /// <summary>
    /// Filter by organization type.
    /// </summary>
    public OrganizationType? Type { get; set; }

    /// <summary>
    /// Filter by account status.
    /// </summary>
    public AccountStatus? Status { get; set; }

    /// <summary>
    /// Filter by subscription tier.
    /// </summary>
    public SubscriptionTier? SubscriptionTier { get; set; }

    /// <summary>
    /// Search term for name/email.
    /// </summary>
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Include soft-deleted organizations.
    /// </summary>
    public bool IncludeDeleted { get; set; } = false;

    /// <summary>
    /// Page number (1-based).
    /// </summary>
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Page size.
    /// </summary>
    public int PageSize { get; set; } = 50;
}
