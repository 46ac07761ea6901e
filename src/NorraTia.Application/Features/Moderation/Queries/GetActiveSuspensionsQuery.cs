using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Queries;

/// <summary>
/// Lists active suspensions, optionally narrowed to one user.
/// </summary>
public record GetActiveSuspensionsQuery : IQuery<Result<List<ActiveSuspensionDto>>>
{
    /// <summary>
    /// Null lists suspensions for every user.
    /// </summary>
    public Guid? UserId { get; init; }
    /// <summary>
    /// Skip and Take page the list, with 50 items per page by default.
    /// </summary>
    public int Skip { get; init; } = 0;
    public int Take { get; init; } = 50;
}
