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

/// <summary>
/// Result of building a train.
/// </summary>
public class BuildTrainCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int CarCount { get; set; }
    public decimal TotalLengthFeet { get; set; }
    public decimal TotalTonnage { get; set; }
    public List<string> BlockOrder { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
