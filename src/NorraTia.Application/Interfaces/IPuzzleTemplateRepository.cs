using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Repository for puzzle template CRUD and targeted queries.
/// </summary>
public interface IPuzzleTemplateRepository : IRepository<PuzzleTemplate>
{
    /// <summary>
    /// Returns the single active template for the given puzzle type
    /// (at most one template per type can be active at a time).
    /// </summary>
    Task<PuzzleTemplate?> GetActiveTemplateAsync(string puzzleType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a specific version of a template by slug. If version is null,
    /// returns the latest version.
    /// </summary>
    Task<PuzzleTemplate?> GetBySlugAsync(string slug, int? version = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns all active templates whose eligibility constraints include the given
    /// category and difficulty (for game move quest picking).
    /// </summary>
    Task<IReadOnlyList<PuzzleTemplate>> GetEligibleTemplatesAsync(
        string puzzleCategory,
        int difficultyLevel,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns templates in Submitted or PendingReview state, optionally scoped
    /// to an organization. Used by the moderation queue UI.
    /// </summary>
    Task<IReadOnlyList<PuzzleTemplate>> GetModerationQueueAsync(
        Guid? organizationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns templates submitted by a specific user (across all orgs).
    /// </summary>
    Task<IReadOnlyList<PuzzleTemplate>> GetBySubmitterAsync(
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns templates submitted within a specific organization.
    /// </summary>
    Task<IReadOnlyList<PuzzleTemplate>> GetByOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the active scenario template for a given puzzle type and era/episode tag.
    /// If multiple exist, picks the highest template_version where is_active = true.
    /// </summary>
    Task<PuzzleTemplate?> GetActiveScenarioTemplateAsync(
        string puzzleType,
        string? eraCode = null,
        string? episodeTag = null,
        CancellationToken cancellationToken = default);
}
