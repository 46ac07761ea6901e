using NorraTia.Application.DTOs;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for reading anonymous platform traffic and engagement statistics
/// </summary>
public interface IAnalyticsReadService
{
    /// <summary>
    /// Gets current platform metrics, formatted with social-proof styling (KPIs, top pages, recent public train status)
    /// </summary>
    Task<PublicTrafficSnapshotDto> GetPublicSnapshotAsync();
}
