using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to update a restoration project's status
/// </summary>
public class UpdateRestorationProjectStatusCommand : ICommand<Result<RestorationProjectDto>>
{
    /// <summary>
    /// Restoration project ID
    /// </summary>
    public Guid ProjectId { get; init; }

    /// <summary>
    /// New status
    /// </summary>
    public string Status { get; init; } = string.Empty;
}
