using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

#nullable enable

namespace NorraTia.Application.Queries.RailCommand.Engineering;

/// <summary>
/// Fetches one Capital Program with its subdivision milestone timeline, plus a derived cost-per-mile.
/// Returns null when not found or cross-tenant.
/// </summary>
public record GetCapitalProgramByIdQuery : IQuery<Result<CapitalProgramDetailDto?>>
{
    /// <summary>
    /// Matched against Id together with the current tenant and a null DeletedAt, so an id from
    /// another tenant or a deleted program yields a null result, not an error.
    /// </summary>
    public Guid ProgramId { get; init; }
}
