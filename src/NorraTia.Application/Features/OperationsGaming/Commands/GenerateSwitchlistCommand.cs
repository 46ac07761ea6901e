/*
 * Carries the inputs for building a switchlist for one train. The handler copies every property
 * into a GenerateSwitchlistRequest along with the caller's organization ID.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using System;
using System.Collections.Generic;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Command to generate a switchlist for a train
/// </summary>
public record GenerateSwitchlistCommand() : ICommand<Result<SwitchlistGenerationResult>>
{
    /// <summary>
    /// The handler does not check this value, so an empty session ID is passed on to the service
    /// unchanged.
    /// </summary>
    public Guid OpsSessionId { get; init; }
    public Guid LayoutId { get; init; }
    public string TrainSymbol { get; init; } = string.Empty;
    public string? TrainName { get; init; }
    public string? TrainType { get; init; }
    public string? OriginLocation { get; init; }
    public string? TerminatingLocation { get; init; }
    public TimeSpan? ScheduledDeparture { get; init; }
    public int? MaxMoves { get; init; }
    /// <summary>
    /// Defaults to 1 when unset and is forwarded without range checks.
    /// </summary>
    public int DifficultyLevel { get; init; } = 1;
    public string? Era { get; init; }
    public List<Guid>? SpecificIndustryIds { get; init; }
}
