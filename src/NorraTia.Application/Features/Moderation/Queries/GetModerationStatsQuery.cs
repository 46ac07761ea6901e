using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Queries;

/// <summary>
/// Query to get moderation statistics
/// </summary>
public record GetModerationStatsQuery : IQuery<Result<ModerationStatsDto>>
{
    /// <summary>
    /// Start date for filtering (optional)
    /// </summary>
    public DateTime? FromDate { get; init; }

    /// <summary>
    /// End date for filtering (optional)
    /// </summary>
    public DateTime? ToDate { get; init; }
}
