using NorraTia.Application.DTOs.Dpp;
using System.Collections.Generic;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Influencer Outreach service for managing collaborator relationships across platforms.
/// </summary>
public interface IDppOutreachService
{
    #region Collaborator Management

    /// <summary>
    /// Adds a new collaborator to the outreach database.
    /// </summary>
    /// <param name="dto">Collaborator data</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Created collaborator</returns>
    Task<DppCollaborator> AddCollaboratorAsync(AddCollaboratorDto dto, CancellationToken ct = default);

    /// <summary>
    /// Updates collaborator information.
    /// </summary>
    /// <param name="collaboratorId">Collaborator ID</param>
    /// <param name="dto">Updated data</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Updated collaborator</returns>
    Task<DppCollaborator> UpdateCollaboratorAsync(Guid collaboratorId, UpdateCollaboratorDto dto, CancellationToken ct = default);

    /// <summary>
    /// Gets a collaborator by ID.
    /// </summary>
    /// <param name="collaboratorId">Collaborator ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Collaborator or null</returns>
    Task<DppCollaborator?> GetCollaboratorAsync(Guid collaboratorId, CancellationToken ct = default);

    /// <summary>
    /// Searches collaborators with filtering.
    /// </summary>
    /// <param name="criteria">Search criteria</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of matching collaborators</returns>
    Task<List<DppCollaborator>> SearchCollaboratorsAsync(CollaboratorSearchDto criteria, CancellationToken ct = default);

    /// <summary>
    /// Bulk imports collaborators from CSV.
    /// </summary>
    /// <param name="csvFile">CSV file stream</param>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of imported collaborators</returns>
    Task<List<DppCollaborator>> ImportFromCsvAsync(Stream csvFile, Guid organizationId, CancellationToken ct = default);

    #endregion

    #region Campaign Management (Influencer Marketing)

    /// <summary>
    /// Creates a new outreach campaign.
    /// </summary>
    /// <param name="dto">Campaign data</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Created campaign</returns>
    Task<DppOutreachCampaign> CreateCampaignAsync(CreateOutreachCampaignDto dto, CancellationToken ct = default);

    /// <summary>
    /// Gets a campaign.
    /// </summary>
    /// <param name="campaignId">Campaign ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Campaign or null</returns>
    Task<DppOutreachCampaign?> GetCampaignAsync(Guid campaignId, CancellationToken ct = default);

    /// <summary>
    /// Gets all campaigns for an organization.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of campaigns</returns>
    Task<List<DppOutreachCampaign>> GetCampaignsByOrganizationAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>
    /// Adds collaborators to a campaign.
    /// </summary>
    /// <param name="campaignId">Campaign ID</param>
    /// <param name="collaboratorIds">Collaborator IDs to add</param>
    /// <param name="ct">Cancellation token</param>
    Task AddCollaboratorsToCampaignAsync(Guid campaignId, List<Guid> collaboratorIds, CancellationToken ct = default);

    /// <summary>
    /// Starts a campaign.
    /// </summary>
    /// <param name="campaignId">Campaign ID</param>
    /// <param name="ct">Cancellation token</param>
    Task StartCampaignAsync(Guid campaignId, CancellationToken ct = default);

    /// <summary>
    /// Pauses a running campaign.
    /// </summary>
    /// <param name="campaignId">Campaign ID</param>
    /// <param name="ct">Cancellation token</param>
    Task PauseCampaignAsync(Guid campaignId, CancellationToken ct = default);

    #endregion

    #region Outreach Sequences

    /// <summary>
    /// Creates an outreach sequence (template for multi-step outreach).
    /// </summary>
    /// <param name="dto">Sequence data</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Created sequence</returns>
    Task<DppOutreachSequence> CreateSequenceAsync(CreateSequenceDto dto, CancellationToken ct = default);

    /// <summary>
    /// Adds a step to an outreach sequence.
    /// </summary>
    /// <param name="sequenceId">Sequence ID</param>
    /// <param name="dto">Step data</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Created step</returns>
    Task<DppOutreachSequenceStep> AddStepAsync(Guid sequenceId, CreateSequenceStepDto dto, CancellationToken ct = default);

    /// <summary>
    /// Gets all sequences for an organization.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of sequences</returns>
    Task<List<DppOutreachSequence>> GetSequencesByOrganizationAsync(Guid organizationId, CancellationToken ct = default);

    #endregion

    #region Activity Tracking & Status Management

    /// <summary>
    /// Logs activity with a collaborator (contact attempt, reply received, etc.).
    /// </summary>
    /// <param name="collaboratorId">Collaborator ID</param>
    /// <param name="type">Activity type</param>
    /// <param name="notes">Activity notes (optional)</param>
    /// <param name="ct">Cancellation token</param>
    Task LogActivityAsync(Guid collaboratorId, DppOutreachActivityType type, string? notes = null, CancellationToken ct = default);

    /// <summary>
    /// Updates the outreach status for a collaborator.
    /// </summary>
    /// <param name="collaboratorId">Collaborator ID</param>
    /// <param name="status">New status</param>
    /// <param name="ct">Cancellation token</param>
    Task UpdateStatusAsync(Guid collaboratorId, DppOutreachStatus status, CancellationToken ct = default);

    #endregion
}
