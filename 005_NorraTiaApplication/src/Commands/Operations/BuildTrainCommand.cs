using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Trains;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to build a train using the automated train builder algorithm.
/// </summary>
public class BuildTrainCommand : ICommand<BuildTrainCommandResult>
{
    /// <summary>
    /// The train ID to build.
    /// </summary>
    public Guid TrainId { get; set; }

    /// <summary>
    /// The layout ID.
    /// </summary>
    public Guid LayoutId { get; set; }

    /// <summary>
    /// The organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The build mode: Destination (classic) or Origin (lighter trains).
    /// </summary>
    public BuildMode BuildMode { get; set; }
}
