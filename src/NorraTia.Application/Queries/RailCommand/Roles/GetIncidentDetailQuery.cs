using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>
/// Pulls one incident, identified by its source kind and source row,
/// and composes the operator-actionable view for the given layout.
/// </summary>
public record GetIncidentDetailQuery : IQuery<Result<IncidentDetailDto>>
{
    /// <summary>
    /// This defaults to empty rather than null, so an unset kind reaches the handler as an empty
    /// string.
    /// </summary>
    public string SourceKind { get; init; } = string.Empty;
    public Guid SourceRefId { get; init; }
    public Guid LayoutId { get; init; }
}
