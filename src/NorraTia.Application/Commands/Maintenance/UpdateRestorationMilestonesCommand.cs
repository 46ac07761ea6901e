using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to update project milestones
/// </summary>
public class UpdateRestorationMilestonesCommand : ICommand<Result<RestorationProjectDto>>
{
    /// <summary>
    /// Restoration project ID
    /// </summary>
    public Guid ProjectId { get; init; }

    /// <summary>
    /// New milestones JSON
    /// </summary>
    public string? MilestonesJson { get; init; }
}
