using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Engineering;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums.RailCommand;

#nullable enable

namespace NorraTia.Application.Queries.RailCommand.Engineering;

/// <summary>
/// Lists Capital Programs for one subdivision layout, optionally filtered by status.
/// </summary>
public record GetCapitalProgramsQuery : IQuery<Result<IReadOnlyList<CapitalProgramDto>>>
{
    /// <summary>
    /// Required match; programs of other layouts are never returned.
    /// </summary>
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Null means every status.
    /// </summary>
    public CapitalProgramStatus? Status { get; init; }
}
