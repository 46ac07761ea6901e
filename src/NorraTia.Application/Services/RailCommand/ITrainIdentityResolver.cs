using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Safety;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Resolves a train identity from a numeric detection address within an organization and layout.
/// </summary>
public interface ITrainIdentityResolver
{
    /// <summary>
    /// The same detection address can mean different trains in different layouts. The status may
    /// come back Unassigned, Unknown or Ambiguous as well as Resolved.
    /// </summary>
    Task<TrainIdentityResolution> ResolveAsync(Guid organizationId, Guid layoutId, int detectionAddress, string? detectionSystem = null, CancellationToken cancellationToken = default);
}
