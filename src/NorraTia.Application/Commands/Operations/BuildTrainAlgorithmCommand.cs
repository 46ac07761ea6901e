using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Commands.Trains;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to build a train using the advanced ATSF-style algorithm.
/// Works block-aware with capacity constraints and locomotive vector balancing.
/// </summary>
public class BuildTrainAlgorithmCommand : ICommand<BuildTrainAlgorithmCommandResult>
{
    public Guid TrainId { get; set; }
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid? OriginLocationId { get; set; }
    public decimal? MaxLengthFeet { get; set; }
    public int? MaxWeightLbs { get; set; }
    /// <summary>
    /// Initialized to an empty list so the handler can pass it on without a null check.
    /// </summary>
    public List<string> ExcludedCarTypes { get; set; } = new();
    public bool IncludeCaboose { get; set; }
    public bool RequireFred { get; set; }
    /// <summary>
    /// Defaults to 1.0. The value is passed unchanged to the algorithm request.
    /// </summary>
    public decimal GradeFactor { get; set; } = 1.0m;
    public BuildMode BuildMode { get; set; }
}

/// <summary>
/// Result of building a train with the block-aware algorithm.
/// </summary>
public class BuildTrainAlgorithmCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int CarCount { get; set; }
    public decimal TotalLengthFeet { get; set; }
    public int TotalWeightLbs { get; set; }
    public decimal TotalTonnage { get; set; }
    public List<string> BlockOrder { get; set; } = new();
    public LocomotiveRequirements? LocomotiveRequirements { get; set; }
    public List<string> Warnings { get; set; } = new();
}
