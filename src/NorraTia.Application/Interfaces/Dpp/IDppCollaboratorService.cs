using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Service interface for influencer and partner collaborator outreach management.
/// </summary>
public interface IDppCollaboratorService
{
    /// <summary>
    /// Add a new collaborator to the database.
    /// </summary>
    Task<DppCollaborator> AddCollaboratorAsync(
        AddCollaboratorDto dto,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send an outreach message to a collaborator.
    /// </summary>
    Task<DppOutreachActivity> SendOutreachAsync(
        SendOutreachDto dto,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get outreach history for a collaborator.
    /// </summary>
    Task<IEnumerable<DppOutreachActivity>> GetOutreachHistoryAsync(
        Guid collaboratorId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update collaborator profile information.
    /// </summary>
    Task<DppCollaborator?> UpdateCollaboratorAsync(
        Guid collaboratorId,
        UpdateCollaboratorDto dto,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Search collaborators with filters.
    /// </summary>
    Task<(IEnumerable<DppCollaborator> Items, int TotalCount)> SearchCollaboratorsAsync(
        CollaboratorSearchDto dto,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get collaboration analytics (outreach sent, replies, conversions, etc.).
    /// </summary>
    Task<CollaborationAnalytics> GetAnalyticsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// DTO for updating a collaborator profile.
/// </summary>
public class UpdateCollaboratorDto
{
    /// <summary>
    /// Updated name.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Updated email address.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Updated collaborator type.
    /// </summary>
    public DppCollaboratorType? Type { get; set; }

    /// <summary>
    /// Updated phone number.
    /// </summary>
    public string? Phone { get; set; }

    /// <summary>
    /// Updated company.
    /// </summary>
    public string? Company { get; set; }

    /// <summary>
    /// Updated website.
    /// </summary>
    public string? Website { get; set; }

    /// <summary>
    /// Updated social handles.
    /// </summary>
    public string? SocialHandles { get; set; }

    /// <summary>
    /// Updated follower count.
    /// </summary>
    public int? FollowerCount { get; set; }

    /// <summary>
    /// Updated notes.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Updated tags.
    /// </summary>
    public string? Tags { get; set; }
}

/// <summary>
/// DTO for searching collaborators.
/// </summary>
public class CollaboratorSearchDto
{
    /// <summary>
    /// Organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Search text.
    /// </summary>
    public string? Query { get; set; }

    /// <summary>
    /// Filter by collaborator type.
    /// </summary>
    public DppCollaboratorType? Type { get; set; }

    /// <summary>
    /// Filter by outreach status.
    /// </summary>
    public DppOutreachStatus? Status { get; set; }

    /// <summary>
    /// Minimum follower count.
    /// </summary>
    public int? MinFollowers { get; set; }

    /// <summary>
    /// Maximum follower count.
    /// </summary>
    public int? MaxFollowers { get; set; }

    /// <summary>
    /// Filter by tags.
    /// </summary>
    public string? Tags { get; set; }

    /// <summary>
    /// Number of items to skip.
    /// </summary>
    public int Skip { get; set; }

    /// <summary>
    /// Number of items to return.
    /// </summary>
    public int Take { get; set; } = 50;
}
