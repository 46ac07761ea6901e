using NorraTia.Application.Jobs.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Interface for validating platform configurations and credentials.
/// </summary>
public interface IDppPlatformValidationService
{
    /// <summary>
    /// Validates all configured platforms and returns any configuration problems found.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of configuration problems across all platforms</returns>
    Task<List<DppConfigurationProblem>> ValidateAllPlatformsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates Meta (Facebook/Instagram) platform configuration.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of Meta configuration problems</returns>
    Task<List<DppConfigurationProblem>> ValidateMetaAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates LinkedIn platform configuration.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of LinkedIn configuration problems</returns>
    Task<List<DppConfigurationProblem>> ValidateLinkedInAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates TikTok platform configuration.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of TikTok configuration problems</returns>
    Task<List<DppConfigurationProblem>> ValidateTikTokAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates X (Twitter) platform configuration.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of X configuration problems</returns>
    Task<List<DppConfigurationProblem>> ValidateXAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates Google platform configuration.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of Google configuration problems</returns>
    Task<List<DppConfigurationProblem>> ValidateGoogleAsync(CancellationToken cancellationToken = default);
}
