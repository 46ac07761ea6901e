using NorraTia.Application.DTOs.Casey;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using System.Threading;

namespace NorraTia.Application.Services.Casey;

/// <summary>
/// Provides era-specific renderings of Casey's avatar.
/// </summary>
public interface ICaseyAvatarService
{
    /// <summary>
    /// Returns the current avatars.
    /// </summary>
    Task<IReadOnlyList<EraPersonaAvatarDto>> GetCurrentAvatarsAsync(
        Guid? organizationId, CancellationToken ct = default);

    /// <summary>
    /// Returns the avatar prompt the service would submit for the given era.
    /// </summary>
    string PreviewPromptForEra(string eraCode);

    /// <summary>
    /// Regenerates one era's avatar and returns the new avatar.
    /// </summary>
    Task<EraPersonaAvatarDto> RegenerateForEraAsync(
        string eraCode, Guid? organizationId, CancellationToken ct = default);

    /// <summary>
    /// Bulk regeneration across the supported eras.
    /// </summary>
    Task<IReadOnlyList<EraPersonaAvatarDto>> RegenerateAllAsync(
        Guid? organizationId, CancellationToken ct = default);
}
