/*
 * Maps a trainmaster incident and a caller-supplied territory onto the open-incident queue DTO,
 * writing enum values as their names.
 */
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Queries.RailCommand.Roles;

/// <summary>Projects a lifecycle <see cref="TrainmasterIncident"/> row onto the open-incident queue.</summary>
internal static class TrainmasterIncidentMappings
{
    /// <summary>
    /// A null SourceRefId becomes Guid.Empty, and IsPromoted is set true for every incident mapped
    /// here.
    /// </summary>
    public static OpenIncidentDto ToOpenIncidentDto(this TrainmasterIncident incident, string? territory) => new()
    {
        IncidentId = incident.Id,
        SourceRefId = incident.SourceRefId ?? Guid.Empty,
        SourceKind = incident.SourceKind.ToString(),
        LayoutId = incident.LayoutId,
        Territory = territory,
        Category = incident.Category.ToString(),
        Status = incident.Status.ToString(),
        Severity = incident.Severity.ToString(),
        Title = incident.Title,
        Description = incident.Description,
        OpenedAt = incident.OpenedAt,
        IsPromoted = true,
    };
}
